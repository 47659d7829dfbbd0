/*
 * Sets up a plugin that routes incoming XML requests and published events to handler methods for
 * the system update contract. The constructor configures logging, runs a one-time registry setup
 * shared by every instance in the process, and registers each handler with a command mapper keyed
 * by contract or monitor name plus command or trigger name. The same mapper is handed to a
 * wrapper, and both public entry points pass their XML straight to that wrapper. Registration must
 * happen in the constructor before any request arrives, because the wrapper is built on the mapper
 * that the constructor then fills.
 */
using System;
using System.Threading;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.CoreTypes.Events.Network;
using Evritra.Modern.CoreTypes.Events.Registry;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin
{
    /// <summary>
    /// The plugin entry class
    /// </summary>
    public class PluginEntry : IPlugin
    {
        /// <summary>
        /// Whether the plugin has been initialized on this launching
        /// </summary>
        private static bool initialized = false;

        /// <summary>
        /// Supplies nearly all of the request and event handlers registered in the constructor.
        /// </summary>
        private readonly RequestResponder _requestResponder;
        /// <summary>
        /// A separate responder from the GeneralService namespace, used only for the common
        /// download-and-install command registered last.
        /// </summary>
        private readonly GeneralService.RequestResponder _generalRequestResponder = new GeneralService.RequestResponder();
        /// <summary>
        /// Holds every handler registration; the wrapper created from it reads the same instance,
        /// so registrations made after the wrapper is constructed still apply.
        /// </summary>
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;

        /// <summary>
        /// Constructor
        /// </summary>
        public PluginEntry()
        {
            //Initialize the service for other modules to request adapter controller
            _requestResponder = new RequestResponder();

            //Initialize the client mapper manager object, this is wrapper to save the handler
            _commandMapper = new CommandMapper();

            //Initialize the plugin entry wrapper object
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);

            //Used to setup the logger on this invoking.
            Logger.Setup(new Logger.Configuration
            {
                IsEnabled = true,
                LogIdentifier = "Plugins.RalroTia"
            });

            //Initialize the software adapter controller
            try
            {
                // The flag is static, so only the first instance created in the process runs the
                // registry setup; later instances take the else branch and just log.
                if (!initialized)
                {
                    // If this call throws, the next line is skipped and the flag stays false, so
                    // the next instance constructed will try the setup again.
                    ContractAgent.InitialRegistry();

                    // Set only after the setup call returns, so a failed attempt is never recorded
                    // as done.
                    initialized = true;

                    Logger.Log(Logger.LogSeverity.Information, "Initialized on plugin launching.");
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "The plugin has been initialized once on this launching.");
                }
            }
            catch (Exception)
            {
                // The exception is swallowed and its details are not logged, so construction goes
                // on and all handlers below are still registered even though setup failed.
                Logger.Log(Logger.LogSeverity.Error, "Initialization failed.");
            }

            //Register request command and response handler
            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetCapability,
                _requestResponder.GetCapabilityAsync);

            // Every request command in this block shares the contract name from ContractConstants
            // and differs only in the command name, which selects the responder method.
            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameSetProxy,
                _requestResponder.SetProxyAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameSetUNCCredential,
                _requestResponder.SetUNCCredentialAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetCriticalUpdateNumber,
                _requestResponder.GetCriticalUpdateNumberAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetUpdateParameters,
                _requestResponder.GetUpdateParametersAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetUpdateHistory,
                _requestResponder.GetUpdateHistoryAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetMostRecentUpdateInfo,
                _requestResponder.GetMostRecentUpdateInfoAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameDoExitWindows,
                _requestResponder.DoExitWindowsAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameDoUnloadPlugin,
                _requestResponder.DoUnloadPluginAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetAvailableUpdates,
                _requestResponder.GetAvailableUpdatesAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameDownloadAndInstallUpdates,
                _requestResponder.DownloadAndInstallUpdatesAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandControlUpdateProgress,
                _requestResponder.ControlUpdateProgressAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetUpdateSchedule,
                _requestResponder.GetSchedulerAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameSetUpdateSchedule,
                _requestResponder.SetSchedulerAsync);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetStatus,
                _requestResponder.GetStatusAsync);

            //Register publish event and response handler
            _commandMapper.RegisterEventHandler(
                SystemEventConstants.Get.SystemEventMonitorName,
                SystemEventConstants.Get.UserLoginTriggerName,
                _requestResponder.OnUserLoginEventAsync);

            // Event handlers are keyed by monitor name and trigger name rather than by contract
            // name.
            _commandMapper.RegisterEventHandler(
                RegistryEventConstants.Get.RegistryEventMonitorName,
                RegistryEventConstants.Get.RegistryEventTriggerName,
                _requestResponder.OnRegistryChangeEventAsync);

            _commandMapper.RegisterEventHandler(
                NetworkEventConstants.Get.NetworkEventMonitorName,
                NetworkEventConstants.Get.NetworkStatusChangedTrigger,
                _requestResponder.OnNetworkStatusChangedEventAsync);

            // Address changes and status changes both go to the same network handler, so that
            // handler cannot tell from registration alone which trigger fired.
            _commandMapper.RegisterEventHandler(
                NetworkEventConstants.Get.NetworkEventMonitorName,
                NetworkEventConstants.Get.NetworkAddressChangedTrigger,
                _requestResponder.OnNetworkStatusChangedEventAsync);

            // Unlike most handlers above, this one and the next are registered under method names
            // without the Async suffix.
            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameGetIgnoredUpdates,
             _requestResponder.GetIgnoredUpdates);

            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameSetIgnoredUpdates,
                _requestResponder.SetIgnoredUpdates);

            // The only registration that uses the general-service responder; a different command
            // name would need its own registration here.
            _commandMapper.RegisterRequestCommandHandler(
                ContractConstants.Get.ContractName,
                ContractConstants.Get.CommandNameCommonDownloadAndInstall,
                _generalRequestResponder.DownloadAndInstallApplication
                );
        }

        /// <summary>
        /// Public plugin function for handling publish event
        /// </summary>
        /// <param name="eventXml">Event XML string</param>
        /// <returns>Response string</returns>
        public string HandleEvent(string eventXml)
        {
            // Has no try/catch, so any exception from the wrapper reaches the caller, unlike
            // HandleAppRequest, which catches and logs.
            return _pluginEntryWrapper.HandleEvent(eventXml);
        }

        /// <summary>
        /// Public plugin function for handling request command
        /// </summary>
        /// <param name="contractRequestXml">Contract request XML string</param>
        /// <param name="responseFunction">Response function</param>
        /// <param name="cancelEvent">Wait handler object</param>
        /// <returns>Contract response XML string</returns>
        public string HandleAppRequest(
            string contractRequestXml,
            Func<string, bool> responseFunction,
            WaitHandle cancelEvent)
        {
            // Stays null if the wrapper throws, so a failed request gives the caller null rather
            // than a response XML.
            string result = null;
            try
            {
                // Logs only the request length, not its content; a null request logs a length of 0
                // instead of throwing.
                Logger.Log(
                  Logger.LogSeverity.Information,
                  "contractRequestXml length " + (contractRequestXml == null ? 0 : contractRequestXml.Length)
                  );
                  
                // The response callback and cancel handle are passed through unchanged, so any use
                // of them happens inside the wrapper.
                result = _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
                
                  // Logs the whole response text, so large responses produce equally large log
                  // entries.
                  Logger.Log(
                  Logger.LogSeverity.Information,
                  "responseXml " + result
                  );
            }
            catch(Exception e)
            {
                // Failures are logged at Information severity and not rethrown, so they show up in
                // the log only as "Exception caught" followed by the exception text.
                Logger.Log(
                 Logger.LogSeverity.Information,
                 "Exception caught " + e.ToString()
                 );
            }

            // Returns either the wrapper's response or null when an exception was caught.
            return result;
        }
    }
}
