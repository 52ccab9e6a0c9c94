/*
 * Acts as the HTTP client for the Serilog HTTP sink. It posts each JSON log batch to the given URI
 * with the agent token and tenant name sent as request headers. A fresh client comes from the
 * factory for every post and is disposed when the post finishes. Because of that, Configure and
 * Dispose have nothing to do.
 */
using Microsoft.Extensions.Configuration;
using torrelio.Agents.Sdk.Common.Base;
using Serilog.Sinks.Http;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace FensaTra.SDK.Common.Helpers
{
    public class CustomHttpClient : IHttpClient, IDisposable
    {
        private readonly IHttpClientFactory httpClientFactory;
        private readonly string tenantName;

        public CustomHttpClient(string tenantName, IHttpClientFactory httpClientFactory)
        {
            this.tenantName = tenantName;
            this.httpClientFactory = httpClientFactory;
        }

        public async Task<HttpResponseMessage> PostAsync(string requestUri, Stream contentStream, CancellationToken cancellationToken)
        {
            var content = new StreamContent(contentStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var httpClient = httpClientFactory.CreateClient();
            // The token is read at the moment of each post, so a token changed after construction
            // is used by the next batch.
            httpClient.DefaultRequestHeaders.Add("agent-token", BaseToken.GetAgentToken());
            httpClient.DefaultRequestHeaders.Add("tenant", tenantName);

            // The response is returned without any status check; handling it is left to the
            // caller.
            return await httpClient.PostAsync(requestUri, content, cancellationToken);
        }

        public void Configure(IConfiguration configuration) { }

        public void Dispose() { }
    }
}
