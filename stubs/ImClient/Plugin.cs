// Stand-in for the ImController client's plug-in side (Evritra.Modern.ImController.ImClient.Plugin):
// the handler registry, the wrapper that turns the host's XML calls into handler calls, and the
// plug-in manager that takes the plug-in's request to be unloaded.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.ImController.ImClient.Plugin
{
    public interface IPlugin
    {
        string HandleEvent(string eventXml);

        string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent);
    }

    public class CommandMapper
    {
        private readonly Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>> _requestHandlers =
            new Dictionary<string, Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>>>();

        private readonly Dictionary<string, Func<EventReaction, Task<EventResponse>>> _eventHandlers =
            new Dictionary<string, Func<EventReaction, Task<EventResponse>>>();

        public void RegisterRequestCommandHandler(string contractName, string commandName,
            Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> handler)
        {
            _requestHandlers[Key(contractName, commandName)] = handler;
        }

        public void RegisterEventHandler(string monitorName, string triggerName, Func<EventReaction, Task<EventResponse>> handler)
        {
            _eventHandlers[Key(monitorName, triggerName)] = handler;
        }

        public Func<ContractRequest, Func<string, bool>, CancellationToken, Task<BrokerResponseTask>> FindRequestHandler(string contractName, string commandName)
        {
            _requestHandlers.TryGetValue(Key(contractName, commandName), out var handler);
            return handler;
        }

        public Func<EventReaction, Task<EventResponse>> FindEventHandler(string monitorName, string triggerName)
        {
            _eventHandlers.TryGetValue(Key(monitorName, triggerName), out var handler);
            return handler;
        }

        private static string Key(string first, string second)
        {
            return first + "|" + second;
        }
    }

    public class PluginEntryWrapper
    {
        private readonly CommandMapper _commandMapper;

        public PluginEntryWrapper(CommandMapper commandMapper)
        {
            _commandMapper = commandMapper;
        }

        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            var request = Serializer.Deserialize<ContractRequest>(contractRequestXml);
            var handler = _commandMapper.FindRequestHandler(request.Contract, request.Command?.Name);
            if (handler == null)
            {
                return Serializer.Serialize(new BrokerResponseTask
                {
                    IsComplete = true,
                    PercentageComplete = 100,
                    Error = new FailureData { ResultDescription = $"Unknown command '{request.Command?.Name}' for contract '{request.Contract}'" }
                });
            }

            using (var cancellation = new CancellationTokenSource())
            {
                RegisteredWaitHandle registration = null;
                if (cancelEvent != null)
                {
                    registration = ThreadPool.RegisterWaitForSingleObject(cancelEvent, (state, timedOut) => cancellation.Cancel(), null, Timeout.Infinite, true);
                }

                try
                {
                    return Serializer.Serialize(handler(request, responseFunction, cancellation.Token).GetAwaiter().GetResult());
                }
                finally
                {
                    registration?.Unregister(null);
                }
            }
        }

        public string HandleEvent(string eventXml)
        {
            var reaction = Serializer.Deserialize<EventReaction>(eventXml);
            var handler = _commandMapper.FindEventHandler(reaction.Monitor, reaction.Trigger);
            if (handler == null)
            {
                Logger.Log(Logger.LogSeverity.Warning, $"No handler for event {reaction.Monitor}/{reaction.Trigger}");
                return Serializer.Serialize(new EventResponse { Data = $"Unknown event '{reaction.Monitor}/{reaction.Trigger}'" });
            }

            return Serializer.Serialize(handler(reaction).GetAwaiter().GetResult());
        }
    }

    public class PluginManager
    {
        private static readonly PluginManager instance = new PluginManager();

        private readonly AutoResetEvent _unloadRequested = new AutoResetEvent(false);

        public static PluginManager GetInstance()
        {
            return instance;
        }

        /// <summary>Signalled when the plug-in asks the host to unload it; a wait on it takes the request.</summary>
        public WaitHandle UnloadRequested
        {
            get { return _unloadRequested; }
        }

        public void UnloadPlugin()
        {
            Logger.Log(Logger.LogSeverity.Information, "The plug-in asks to be unloaded.");
            _unloadRequested.Set();
        }
    }
}
