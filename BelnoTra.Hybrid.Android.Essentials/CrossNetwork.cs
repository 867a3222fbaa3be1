/*
 * Reports internet availability from the connectivity plugin and re-raises its connectivity
 * changes as a simple bool event. The constructor subscribes to the plugin's shared Current
 * instance, so each CrossNetwork created adds its own handler.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using System;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class CrossNetwork: ICrossNetwork
    {
        public CrossNetwork()
        {
            CrossConnectivity.Current.ConnectivityTypeChanged += Current_ConnectivityTypeChanged;
        }

        public bool CanAccessInternet()
        {
            return CrossConnectivity.Current.IsConnected;
        }

        public event EventHandler<bool> ConnectivityChanged;

        public void OnConnectivityChanged(bool canAccessInternet)
        {
            ConnectivityChanged?.Invoke(this, canAccessInternet);
        }

        void Current_ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e)
        {
            OnConnectivityChanged(e.IsConnected);
        }
    }
}
