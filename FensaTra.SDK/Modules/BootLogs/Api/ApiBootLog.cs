using System;
using System.Net.Http;
using System.Threading.Tasks;
using torrelio.Agents.Sdk.Modules.BootLogs.Models;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;

namespace torrelio.Agents.Sdk.Modules.BootLogs.Api
{
   /// <summary>
   ///   This API endpoint has almost no dependency on SDK features, should send the data ASAP to the server without using the SDK Container. This is a single
   ///   point request.
   /// </summary>
   internal class ApiBootLog : BaseSDKApi
   {
      private readonly string API_URL = "v1/BootLoggings";

      internal ApiBootLog( SDKConfigurator configuration, IHttpClientFactory httpClientFactory )
         : base( configuration, httpClientFactory )
      {
      }

      public async Task<ApiResponse> SendBootLog( BootLogPayload payload )
      {
         // System.Uri resolves API_URL against LogsUri, so a base without a trailing slash has its
         // last path segment replaced, not extended.
         Uri uri = new Uri( _configurator.LogsUri, API_URL );

         var request = new HttpRequestMessage( HttpMethod.Post, uri )
         {
            Content = HttpClientHelpers.GetJsonBody( payload )
         };

         // The same request instance is handed back by the factory delegate, built once per
         // SendBootLog call.
         var response = await SendHttp( () => request, true );
         return response.ToApiResponse();
      }
   }
}
