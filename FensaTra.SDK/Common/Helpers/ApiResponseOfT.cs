/*
 * Adds a typed payload to ApiResponse. Data holds default(T) until it is assigned.
 */
namespace FensaTra.SDK.Common.Helpers
{
    public class ApiResponse<T> : ApiResponse
    {
        public T Data { get; set; } = default!;
    }
}
