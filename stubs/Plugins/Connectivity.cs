// Stand-in for Xam.Plugin.Connectivity (Plugin.Connectivity): connected while this machine has a
// non-loopback network interface that is up; ConnectivityTypeChanged is raised on NetworkChange's
// address changes.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// Has only IsConnected here; the plugin's event args also carry the list of connection types.
    /// </summary>
    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static ConnectivityImplementation Current { get; } = new ConnectivityImplementation();
    }

    public class ConnectivityImplementation
    {
        internal ConnectivityImplementation()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) =>
                ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = IsConnected });
        }

        public bool IsConnected => NetworkInterface.GetAllNetworkInterfaces()
            .Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        public event EventHandler<ConnectivityTypeChangedEventArgs> ConnectivityTypeChanged;
    }
}
