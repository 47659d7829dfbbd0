// Stand-in for the ImController core types (Evritra.Modern.CoreTypes): the capability response
// and the names of the system, registry and network event monitors and their triggers.
namespace Evritra.Modern.CoreTypes.Contracts.Capabilities.CapabilityResponse
{
    public class Capability
    {
        public string Key { get; set; }
        public string Keyvalue { get; set; }
    }

    public class CapabilityResponse
    {
        public Capability[] CapabilityList { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Events.SystemEvent
{
    public class SystemEventConstants
    {
        public static SystemEventConstants Get { get; } = new SystemEventConstants();

        public string SystemEventMonitorName { get; } = "SystemEventMonitor";
        public string UserLoginTriggerName { get; } = "UserLogin";
    }
}

namespace Evritra.Modern.CoreTypes.Events.Registry
{
    public class RegistryEventConstants
    {
        public static RegistryEventConstants Get { get; } = new RegistryEventConstants();

        public string RegistryEventMonitorName { get; } = "RegistryEventMonitor";
        public string RegistryEventTriggerName { get; } = "RegistryChanged";
    }

    public class RegistryEventReaction
    {
        public string KeyPath { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Events.Network
{
    public class NetworkEventConstants
    {
        public static NetworkEventConstants Get { get; } = new NetworkEventConstants();

        public string NetworkEventMonitorName { get; } = "NetworkEventMonitor";
        public string NetworkStatusChangedTrigger { get; } = "NetworkStatusChanged";
        public string NetworkAddressChangedTrigger { get; } = "NetworkAddressChanged";
    }
}
