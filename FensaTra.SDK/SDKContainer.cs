/*
 * Holds the SDK's service instances and builds them in dependency order. Configure must run before
 * any service property is read. It creates the settings file service and ServerApi first, then
 * stores ServerApi's HTTP client factory back on the configurator. Next it builds the log, event
 * buffer, agent, event, live-update, remote-settings and task services from those shared pieces.
 * SuspendAllSuspendableServices stops the log, task and event services once per container.
 */
using System.Net.Http;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent.Services;
using FensaTra.SDK.Modules.Event;
using FensaTra.SDK.Modules.Event.Buffer;
using FensaTra.SDK.Modules.LiveUpdate.Services;
using FensaTra.SDK.Modules.Logs;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Services;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK
{
   internal class SDKContainer
   {
      public SettingsFileService FileService { get; internal set; }
      public ServerApi ServerApi { get; internal set; }
      public LogService LogService { get; internal set; }

      public RemoteSettingsService RemoteSettingsService { get; private set; }
      public TasksService TasksService { get; private set; }
      public AgentService AgentService { get; private set; }
      public EventBufferService EventBuffer { get; private set; }
      public EventService EventService { get; private set; }
      public LiveUpdateService LiveUpdateService { get; private set; }
      public WebSocketConfigurator WebSocketConfigurator { get; private set; }

      private readonly SDKConfigurator _options;
      /// <summary>
      /// Set on the first suspend call, so later calls return early without logging or suspending
      /// again.
      /// </summary>
      private bool _servicesWasSuspended;

      public SDKContainer( SDKConfigurator options )
      {
         _options = options;
      }

      public void Configure()
      {
         FileService = new SettingsFileService();
         ServerApi = new ServerApi( _options );
         // Runs right after ServerApi is built. HttpClientFactoryOrInstance returns the
         // configurator's factory or creates a default one, and writing it back makes the
         // configurator carry the same factory ServerApi uses.
         _options.SetHttpClientFactory( ServerApi.HttpClientFactoryOrInstance() );
         LogService = new LogService();
         EventBuffer = new EventBufferService( _options.WorkFolder );
         AgentService = new AgentService( _options, FileService, ServerApi );

         EventService = new EventService( ServerApi, EventBuffer, _options.AgentType );
         LiveUpdateService = new LiveUpdateService( ServerApi, _options.LiveUpdateConfiguration );

         WebSocketConfigurator = new WebSocketConfigurator();
         RemoteSettingsService = new RemoteSettingsService( ServerApi, FileService, LogService, _options, WebSocketConfigurator, FileService );

         TasksService = new TasksService( FileService, ServerApi, RemoteSettingsService, EventBuffer );
      }

      public void SuspendAllSuspendableServices()
      {
         if ( _servicesWasSuspended )
            return;

         AgentSDK.Log.Information( "This agent was removed. Your's activities is suspended." );

         _servicesWasSuspended = true;

         // These three properties are only assigned in Configure, so this call relies on Configure
         // having run.
         LogService.Suspend();
         TasksService.Suspend();
         EventService.Suspend();
      }
   }
}
