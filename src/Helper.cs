/*
 * Gathers static helpers for the UI and the network. They rewrite loopback URLs to the public
 * address and reshape colon-separated friendly names. They walk WPF logical parents and visual
 * children by exact type and pick IPv4 addresses for interfaces. They also start the help program
 * and test whether a device answers a TCP connection.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ComponentModel;

namespace MediaController
{
    class Helper
    {
        public static Uri UrlCleanup(Uri uri)
        {
            Uri serverUri = uri;

            // The IPv4 test finds four dotted groups of one to three digits anywhere in the host,
            // while the anchored IPv6 test needs all eight groups, each four hex digits or a
            // single 0, so compressed forms such as ::1 do not match.
            System.Text.RegularExpressions.Regex ipv4 = new System.Text.RegularExpressions.Regex(@"\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}");
            System.Text.RegularExpressions.Regex ipv6 = new System.Text.RegularExpressions.Regex(@"^([0-9a-fA-F]{4}|0)(\:([0-9a-fA-F]{4}|0)){7}$");

            bool isDnsSafeIPAddress = (ipv4.IsMatch(uri.DnsSafeHost) || ipv6.IsMatch(uri.DnsSafeHost));

            // If the DnsSafeHost is an IP address:
            if (isDnsSafeIPAddress)
            {
                // Check if DnsSafeHost is LoopBack address (127.0.0.1)
                if (IPAddress.IsLoopback(Dns.GetHostAddresses(serverUri.DnsSafeHost)[0]))
                {
					// Only the first resolved address is checked; when it is loopback, the host is
					// swapped for the global public address and scheme, port and path are kept.
					serverUri = new UriBuilder(uri) { Host = GenericSingleton<Global>.Current.PublicAddress.ToString() }.Uri;
                }
            }
            return serverUri;
        }

        public static string FormatFriendlyName(string name)
        {
            // Backtracking leaves the first colon-space split with the last colon, so "Server:
            // Library: x" gives "Library (server)" and any text after that colon is dropped.
            Regex rx = new Regex(@"(.+): (.+):", RegexOptions.Singleline);
            Match match = rx.Match(name);
            if (match.Success)
            {
                return string.Format("{0} ({1})", match.Result("$2"), match.Result("$1").ToLowerInvariant());
            }
            return name;
        }

        #region Navigation Helper Function
        /// <summary>
        /// Tries each type in turn and returns true as soon as the element or one of its logical
        /// ancestors has exactly that type.
        /// </summary>
        public static bool VerifyParent(FrameworkElement element, Type[] types)
        {
            foreach (Type t in types)
            {
                if (VerifyParent(element, t))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool VerifyParent(FrameworkElement element, Type type)
        {

            // Exact runtime type comparison, so a subclass of the requested type does not match;
            // the element itself counts before its parents.
            if (element.GetType() == type)
            {
                return true; // we've found the parent
            }
            else if (element.Parent != null)
            {
                return VerifyParent((FrameworkElement)(element.Parent), type);
            }
            else
            {
                return false; // ran out of parent elements before finding a match
            }

        }

        /// <summary>
        /// The order of types sets priority: the first listed type with any match wins, even if a
        /// later type matches a nearer ancestor.
        /// </summary>
        public static FrameworkElement FindParent(FrameworkElement element, Type[] types)
        {
            foreach (Type t in types)
            {
                FrameworkElement parent;
                if ((parent = FindParent(element, t)) != null)
                {
                    return parent;
                }
            }

            return null;
        }


        public static FrameworkElement FindParent(FrameworkElement element, Type type)
        {
            if (element.GetType() == type)
            {
				return element; // we've found the parent
            }
            else if (element.Parent != null)
            {
                return FindParent((FrameworkElement)(element.Parent), type);
            }
            else
            {
                return null; // ran out of parent elements before finding a match
            }
        }

        // depth-first search
        public static DependencyObject FindChild(DependencyObject element, Type type)
        {
            // Searches descendants depth-first in child order and never tests the element itself;
            // the first child of exactly the given type is returned.
            int count = VisualTreeHelper.GetChildrenCount(element);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);

                if (child.GetType() == type)
                    return child; // we've found the child

                // Only recurses into children that have children of their own.
                if (VisualTreeHelper.GetChildrenCount(child) > 0)
                {
                    DependencyObject found = FindChild(child, type);
                    if (found != null)
                        return found;
                }
            }

            return null; // ran out of child elements before finding a match
        }
        #endregion
        

        public static IPAddress GetIPAddressForInterface(Guid gIntf)
        {
            foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Finds the adapter whose Id, read as a Guid, equals the given one and returns its
                // first IPv4 unicast address, or IPAddress.None.
                if (new Guid(ni.Id) == gIntf)
                {
                    foreach (System.Net.NetworkInformation.IPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            return ua.Address; // ipv4 related				
                    }
                }
            }
            return IPAddress.None;
        }

        // http://stackoverflow.com/questions/1063484/how-i-can-get-the-ip-address-of-the-interface-which-is-used-to-call-the-remote
        public static IPAddress FindBestInterface(IPAddress target)
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)//only support IP4
                    {
                        var addrV = BitConverter.ToUInt32(ua.Address.GetAddressBytes(), 0);
                        var networkAddr = BitConverter.ToUInt32(target.GetAddressBytes(), 0);
                        var mask = BitConverter.ToUInt32(ua.IPv4Mask.GetAddressBytes(), 0);
                        if ((addrV & mask) == (networkAddr & mask))
                        {
                            return ua.Address;
                        }
                    }
                }
            }
            return IPAddress.None;
        }

		public static void DisplayHelpFile()
		{
			try
			{
				// Help.exe is looked for in a Help folder beside the running assembly; a missing
				// file or failed launch is silently ignored.
				string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), string.Format("Help\\Help.exe"));
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			}
			catch (FileNotFoundException)
			{
			}
			catch (Win32Exception)
			{
			}
		}

        public static bool IsDeviceAccessible(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            TcpClient test = new TcpClient();

            try
            {
                UPNPLib.IUPnPDeviceDocumentAccess docAccess = (UPNPLib.IUPnPDeviceDocumentAccess)device;
                Uri url = new Uri(docAccess.GetDocumentURL());
                // Connects to the host and port of the device description URL rather than making
                // any UPnP request.
                var iar = test.BeginConnect(url.Host, url.Port, null, null);
				// Waits up to 12 seconds; a timeout is turned into an exception so the shared
				// catch reports false.
				if (!iar.AsyncWaitHandle.WaitOne(12000) || !iar.IsCompleted)
                {
					throw new StandardErrorException(StandardError.Generic);
                }
                // A refused or failed connection throws here and also ends as false.
                test.EndConnect(iar);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path, releasing the socket after success, timeout or failure.
                test.Close();
            }
        }
    }
}
