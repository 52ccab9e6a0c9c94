/*
 * Builds UTF-8 JSON request bodies with the web serializer defaults, and wraps Result values into
 * ApiResponse objects for callers.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Common.Helpers;

internal static class HttpClientHelpers
{
    public static HttpContent GetJsonBody(object body)
    {
        var content = new StringContent(JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return content;
    }

    public static ApiResponse ToApiResponse(this Result<ApiError, HttpResponseMessage> result)
        => new() { Errors = result.IsFailure ? [result.Failure] : [] };

    public static ApiResponse<T> ToApiResponse<T>(this Result<ApiError, T> result)
        => new() { Errors = result.IsFailure ? [result.Failure] : [], Data = result.IsSuccess ? result.Success : default! };
}
