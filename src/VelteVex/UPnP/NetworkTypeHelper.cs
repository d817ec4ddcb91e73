/*
 * Reports whether any active network interface of this machine holds a private-range IPv4 address.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VelteVex.UPnP
{
    public static class NetworkTypeHelper
    {
        /// <summary>
        /// True when an active interface of this machine has a private-range IPv4 address
        /// (10.0.0.0/8, 172.16.0.0/12 or 192.168.0.0/16).
        /// </summary>
        public static bool IsNetworkPrivate()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ua => ua.Address.GetAddressBytes())
                .Any(b => b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168));
        }
    }
}
