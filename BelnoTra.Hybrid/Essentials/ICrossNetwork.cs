/*
 * Internet reachability check, plus an event that carries the new state, with
 * OnConnectivityChanged as the entry point for reporting a change.
 */
using System;

namespace BelnoTra.Hybrid.Essentials
{
    public interface ICrossNetwork
    {
        bool CanAccessInternet();
        event EventHandler<bool> ConnectivityChanged;
        void OnConnectivityChanged(bool canAccessInternet);
    }
}
