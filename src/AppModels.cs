/*
 * Shared enums for connection state, app screens and server-list filters.
 */
namespace TelriVex.Windows
{
    internal enum VpnState { Disconnected, Connecting, Connected, Disconnecting, Error }
    internal enum AppScreen { Home, Servers, Subscription, PlanDetails, Traffic, Settings }
    internal enum ServerFilter { All, Favorites, Recent }
}
