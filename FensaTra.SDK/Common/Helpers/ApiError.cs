/*
 * Describes one error returned by the API: a code, a message and, optionally, the property it
 * refers to.
 */
namespace FensaTra.SDK.Common.Helpers
{
    public class ApiError
    {
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public string? PropertyName { get; set; }
    }
}
