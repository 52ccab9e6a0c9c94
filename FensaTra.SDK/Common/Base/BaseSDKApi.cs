/*
 * Every API call goes through SendHttp. It builds a fresh request on each attempt, adds the auth
 * headers when asked, and turns a network failure, a timeout or a non-success status into an
 * ApiError. The typed helpers pass the response to ReadAsync, which reads the body as JSON with
 * web defaults. PostHttp, PutHttp and GetHttpWithoutReadingContents give the raw response back to
 * the caller instead.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Helpers;
using Polly;
using torrelio.Agents.Sdk.Common.Base;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Common.Base;

/// <summary>
/// The calls to the server's API: JSON to SDKConfigurator.BaseUri, with the agent-token and tenant headers
/// (not on the anonymous calls), a call that cannot reach the server tried again RequestRetry times.
/// </summary>
internal abstract class BaseSDKApi
{
    protected readonly SDKConfigurator _configurator;
    private readonly IHttpClientFactory _httpClientFactory;

    protected BaseSDKApi(SDKConfigurator configurator, IHttpClientFactory httpClientFactory)
    {
        _configurator = configurator;
        _httpClientFactory = httpClientFactory;
    }

    protected Task<Result<ApiError, T>> GetHttp<T>(string url) => ReadAsync<T>(SendHttp(() => Request(HttpMethod.Get, url), true));

    protected Task<Result<ApiError, T>> GetAnonymousHttp<T>(string url) => ReadAsync<T>(SendHttp(() => Request(HttpMethod.Get, url), false));

    protected Task<Result<ApiError, HttpResponseMessage>> PostHttp(string url, object body) => SendHttp(() => Request(HttpMethod.Post, url, body), true);

    protected Task<Result<ApiError, T>> PostAnonymousHttp<T>(string url, object body) => ReadAsync<T>(SendHttp(() => Request(HttpMethod.Post, url, body), false));

    protected Task<Result<ApiError, HttpResponseMessage>> PutHttp(string url) => SendHttp(() => Request(HttpMethod.Put, url), true);

    protected Task<Result<ApiError, HttpResponseMessage>> PutHttp(string url, object body) => SendHttp(() => Request(HttpMethod.Put, url, body), true);

    protected async Task<HttpContentResponse> GetHttpWithoutReadingContents(string url)
    {
        var result = await SendHttp(() => Request(HttpMethod.Get, url), true);
        // A failure gives a one-element error list and a null message; a success gives an empty
        // list and the response.
        return new HttpContentResponse(result.IsFailure ? [result.Failure] : [], result.IsSuccess ? result.Success : null);
    }

    /// <summary>
    /// The request comes from a factory because an HttpRequestMessage cannot be sent twice, so each
    /// retry attempt needs a new one.
    /// </summary>
    protected async Task<Result<ApiError, HttpResponseMessage>> SendHttp(Func<HttpRequestMessage> requestFactory, bool authenticated)
    {
        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException and TaskCanceledException, which HttpClient timeouts
            // raise, cause a retry. With RequestRetry 2 the call runs up to three times, waiting
            // RequestRetryInterval between attempts. An HTTP error status does not throw, so it is
            // never retried.
            response = await Policy.Handle<HttpRequestException>().Or<TaskCanceledException>()
                .WaitAndRetryAsync(_configurator.RequestRetry, _ => _configurator.RequestRetryInterval)
                .ExecuteAsync(async () =>
                {
                    using var client = _httpClientFactory.CreateClient();
                    var request = requestFactory();
                    if (authenticated)
                    {
                        // The token is read anew on each attempt.
                        request.Headers.TryAddWithoutValidation("agent-token", BaseToken.GetAgentToken());
                        request.Headers.TryAddWithoutValidation("tenant", _configurator.TenantName);
                    }

                    return await client.SendAsync(request);
                });
        }
        catch (Exception exception)
        {
            // Reached once the retries are spent, or on any other exception thrown while building
            // or sending the request.
            return new ApiError { ErrorCode = "ServiceUnavailable", ErrorMessage = exception.Message };
        }

        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        return await ReadErrorAsync(response);
    }

    /// <summary>
    /// A BaseUri ending in '/', as TryToUri makes it, lets a route such as agents/1 add to its
    /// path; a route starting with '/' replaces the whole path.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string url, object? body = null)
        => new(method, new Uri(_configurator.BaseUri, url)) { Content = body == null ? null : HttpClientHelpers.GetJsonBody(body) };

    private static async Task<Result<ApiError, T>> ReadAsync<T>(Task<Result<ApiError, HttpResponseMessage>> sending)
    {
        var result = await sending;
        if (result.IsFailure)
        {
            return result.Failure;
        }

        try
        {
            // A body of JSON null passes on a null success value; a body that cannot be parsed as
            // T becomes InvalidResponse.
            return (await result.Success.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web))!;
        }
        catch (Exception exception)
        {
            return new ApiError { ErrorCode = "InvalidResponse", ErrorMessage = exception.Message };
        }
    }

    // A failure answer is read as its ApiErrors; one without them becomes an error whose code ends in the HTTP status.
    private static async Task<ApiError> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            var answer = await response.Content.ReadFromJsonAsync<ApiResponse>(JsonSerializerOptions.Web);
            // A null answer makes the comparison false and falls through to the status error; only
            // the first error is kept.
            if (answer?.Errors.Count > 0)
            {
                return answer.Errors[0];
            }
        }
        catch (Exception)
        {
            // not an ApiErrors body
        }

        // Example: a 503 with an unreadable body gives ErrorCode HTTP503 and the response's reason
        // phrase.
        return new ApiError { ErrorCode = $"HTTP{(int)response.StatusCode}", ErrorMessage = response.ReasonPhrase };
    }
}

/// <summary>
/// Outcome of GetHttpWithoutReadingContents, with the response body left unread for the caller.
/// </summary>
internal class HttpContentResponse
{
    public List<ApiError> Errors { get; }
    public HttpResponseMessage? Message { get; }

    public HttpContentResponse(List<ApiError> errors, HttpResponseMessage? message)
    {
        Errors = errors;
        Message = message;
    }
}
