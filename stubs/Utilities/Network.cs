// Stand-in for the ImController utilities' network wrapper (Evritra.Modern.Utilities.Services.Wrappers.Network):
// follows System.Net.NetworkInformation.NetworkChange and the machine's interfaces.
using System.Linq;
using System.Net.NetworkInformation;

namespace Evritra.Modern.Utilities.Services.Wrappers.Network
{
    public enum NetworkConnectivity
    {
        None,
        Internet
    }

    public class NetworkAgent
    {
        private static event NetworkAvailabilityChangedEventHandler Changed;

        // Subscribed once for the process: Mono closes and reopens its netlink socket as the last handler of
        // NetworkChange leaves and the next comes, and a read still pending on the closed socket takes the data
        // of the socket that reuses its number (a download then fails) or ends the process.
        static NetworkAgent()
        {
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => Changed?.Invoke(sender, e);
        }

        public event NetworkAvailabilityChangedEventHandler NetworkChanged
        {
            add { Changed += value; }
            remove { Changed -= value; }
        }

        public NetworkConnectivity GetNetworkConnectivity()
        {
            bool up = NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return up ? NetworkConnectivity.Internet : NetworkConnectivity.None;
        }
    }
}
