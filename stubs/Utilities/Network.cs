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
        public event NetworkAvailabilityChangedEventHandler NetworkChanged
        {
            add { NetworkChange.NetworkAvailabilityChanged += value; }
            remove { NetworkChange.NetworkAvailabilityChanged -= value; }
        }

        public NetworkConnectivity GetNetworkConnectivity()
        {
            bool up = NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return up ? NetworkConnectivity.Internet : NetworkConnectivity.None;
        }
    }
}
