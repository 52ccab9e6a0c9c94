/*
 * Gives one place to reach each server endpoint client. Every client is created on first access of
 * its property, cached in a private field and built with the configurator and the shared
 * IHttpClientFactory. That factory comes from the constructor, or is built on first use from the
 * configurator's request timeout and proxy when none was supplied.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using torrelio.Agents.Sdk.Modules.BootLogs.Api;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Modules.Agent.Api;
using FensaTra.SDK.Modules.Endpoints.Api;
using FensaTra.SDK.Modules.Event.Api;
using FensaTra.SDK.Modules.LiveUpdate.Api;
using FensaTra.SDK.Modules.Logs.Api;
using FensaTra.SDK.Modules.RemoteSettings;

namespace FensaTra.SDK
{
   internal class ServerApi
   {
      /// <summary>
      /// Both constructors overwrite this, so the initializer's instance is replaced before any
      /// property can be read.
      /// </summary>
      private readonly SDKConfigurator _configuration = new SDKConfigurator();

      public ApiAgent Agent
      {
         get { return _agent ?? ( _agent = new ApiAgent( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      public ApiAuth Auth
      {
         get { return _auth ?? ( _auth = new ApiAuth( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      public ApiLog Log
      {
         get { return _log ?? ( _log = new ApiLog( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      public ApiEvent Event
      {
         get { return _event ?? ( _event = new ApiEvent( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      public ApiEndpoints Endpoints
      {
         get { return _endpoints ?? ( _endpoints = new ApiEndpoints( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      public ApiRemoteSettings RemoteSettings
      {
         get { return _remoteSettings ?? ( _remoteSettings = new ApiRemoteSettings( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      public ApiLiveUpdate LiveUpdate
      {
         get { return _liveUpdate ?? ( _liveUpdate = new ApiLiveUpdate( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      internal ApiBootLog BootLog
      {
         get { return _bootLog ?? ( _bootLog = new ApiBootLog( _configuration, HttpClientFactoryOrInstance() ) ); }
      }

      private ApiAgent _agent;
      private ApiLog _log;
      private ApiRemoteSettings _remoteSettings;
      private ApiEvent _event;
      private ApiAuth _auth;
      private ApiEndpoints _endpoints;
      private ApiLiveUpdate _liveUpdate;
      private ApiBootLog _bootLog;

      /// <summary>
      /// A call with only a configurator, such as the one in SDKContainer.Configure, binds to this
      /// overload because C# prefers the candidate that needs no default arguments. It takes
      /// whatever factory the configurator already holds, which may be null.
      /// </summary>
      public ServerApi( SDKConfigurator configuration )
      {
         _configuration = configuration;
         _httpClientFactory = configuration.HttpClientFactory;
      }

      public ServerApi( SDKConfigurator configuration, IHttpClientFactory httpClientFactory = null )
      {
         _configuration = configuration;
         _httpClientFactory = httpClientFactory;
      }

      private IHttpClientFactory _httpClientFactory;

      internal IHttpClientFactory HttpClientFactoryOrInstance()
      {
         // The ??= stores the built default so later calls, and every lazily created client, reuse
         // it.
         return _httpClientFactory ??= DefaultHttpClient();
      }

      private IHttpClientFactory DefaultHttpClient()
      {
         return new Microsoft.Extensions.DependencyInjection.ServiceCollection()
            .AddHttpClient( Options.DefaultName, config =>
            {
               // These lambdas run when the factory creates a client or handler, not here, so they
               // read the configurator's timeout and proxy at that time. Without a RequestTimeout
               // the HttpClient keeps its own default timeout.
               if ( _configuration.RequestTimeout != null )
                  config.Timeout = _configuration.RequestTimeout.Value;
            } )
            .ConfigurePrimaryHttpMessageHandler( () =>
            {
               var handler = new HttpClientHandler();

               if ( _configuration.WebProxy != null )
               {
                  handler.Proxy = _configuration.WebProxy;
                  handler.UseProxy = true;
               }

               return handler;
            } )
            .Services
            .BuildServiceProvider()
            .GetRequiredService<IHttpClientFactory>();
      }
   }
}
