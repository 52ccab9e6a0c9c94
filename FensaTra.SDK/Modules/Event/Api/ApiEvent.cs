/*
 * Posts agent events to the v1/events resource: single events go to the base path and batches to
 * its batch sub-path. Each HTTP result is converted into a plain ApiResponse carrying a success
 * flag and errors.
 */
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Modules.Event.Api.Options;
using FensaTra.SDK.Modules.Event.Models;
using System.Net.Http;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Event.Api
{
    internal class ApiEvent : BaseSDKApi
    {
        private string _apiUrl = "v1/events";
        public ApiEvent(SDKConfigurator configuration, IHttpClientFactory httpClientFactory)
             : base(configuration, httpClientFactory)
        { }

        public async Task<ApiResponse> SendEvent(AgentSendEventOptions options)
        {
            return (await PostHttp(_apiUrl, options)).ToApiResponse();
        }

        public async Task<ApiResponse> SendBatchEvents(AgentSendEventsModel eventsModel)
        {
            // Appends /batch to the same base path, giving v1/events/batch.
            return (await PostHttp(_apiUrl + "/batch", eventsModel)).ToApiResponse();
        }
    }
}
