/*
 * Talks to the live-update API: it downloads a package by name and version as a content stream and
 * reports update status back to the server. Download failures are logged error by error and
 * returned as an Exception on the Result's failure side; on success the response body stream is
 * returned.
 */
using torrelio.SharedKernel.Exceptions;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Modules.LiveUpdate.Models;
using FensaTra.SDK.Setup;
using torrelioSmart.DesignPatterns.Results;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using FensaTra.SDK.Common.Helpers;

namespace FensaTra.SDK.Modules.LiveUpdate.Api
{
    internal class ApiLiveUpdate : BaseSDKApi
    {
        private readonly string _apiUrl = "v1/liveupdates";

        /// <summary>
        /// Kept so the agent token can be read when reporting status.
        /// </summary>
        private SDKConfigurator _configuration;

        internal ApiLiveUpdate(SDKConfigurator configuration, IHttpClientFactory httpClientFactory)
            : base(configuration, httpClientFactory)
        {
            _configuration = configuration;
        }

        public async Task<Result<Exception, Stream>> DownloadPackageAsync(string packageName, string packageVersion)
        {
            // The response body is not read up front; the content is opened as a stream below.
            var response = await GetHttpWithoutReadingContents($"{_apiUrl}/packages/{packageName}/{packageVersion}");

            if (response.Errors.Any())
            {
                AgentSDK.Log.Error("Error while tryng to download package with name {PackageName} and version {PackageVersion}", packageName, packageVersion);
                response.Errors.ForEach(e => AgentSDK.Log.Error("Error code: {errorCode}. Error message: {errorMessage}. Property name: {propertyName}.", e.ErrorCode, e.ErrorMessage, e.PropertyName));
                // The implicit conversion places this Exception on the Result's failure side; the
                // detailed error codes exist only in the log.
                return new Exception($"Failed to download package with name {packageName} and version {packageVersion}");
            }

            // Nothing here disposes the stream, so the caller that receives it must read and
            // dispose it.
            return await response.Message.Content.ReadAsStreamAsync();
        }

        public async Task<ApiResponse> NotifyUpdateStatusAsync(LiveUpdateStatusEnum status, string version, string message = null)
        {
            // The agent token from the configuration goes in the request body alongside status,
            // message and version; message may be null.
            var options = new { Status = status, Message = message, Version = version, AgentToken = _configuration.AgentToken };

            var response = await PostHttp($"{_apiUrl}/notify-update-status", options);

            return response.ToApiResponse();
        }
    }
}
