// Stand-in network: the in-process devices that the stand-in UPnP finder reports (one media
// renderer and one media server), and the one socket they use, an HTTP listener on this machine
// that accepts the program's reachability checks and serves device descriptions and media files.
// Settings: MEDIACONTROLLER_MEDIA_FOLDER names the server's folder (default: the user's Music
// folder); MEDIACONTROLLER_STANDIN_HOST names the listener's address (default: loopback).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using UPNPLib;

namespace StandIn
{
    internal static class StandInNetwork
    {
        public const string MediaFolderSetting = "MEDIACONTROLLER_MEDIA_FOLDER";
        public const string HostSetting = "MEDIACONTROLLER_STANDIN_HOST";

        private static readonly object sync = new object();
        private static List<StandInDevice> devices;
        private static TcpListener listener;

        public static string BaseUrl { get; private set; }

        /// <summary>
        /// Unlike UPnPDeviceFinder, which searches the network, the first read starts the listener,
        /// and every read then gives the same two in-process devices.
        /// </summary>
        public static IList<StandInDevice> Devices
        {
            get
            {
                lock (sync)
                {
                    if (devices == null)
                    {
                        Start();
                    }
                    return devices;
                }
            }
        }

        public static COMException Error(string message)
        {
            return Error(501, message);
        }

        /// <summary>
        /// A failed action, carrying its UPnP error code as the toolkit's COMException does.
        /// </summary>
        public static COMException Error(int upnpError, string message)
        {
            return new COMException(string.Format("UPnP error {0}: {1}", upnpError, message), unchecked((int)0x80040000) | upnpError);
        }

        private static void Start()
        {
            string host = Environment.GetEnvironmentVariable(HostSetting);
            IPAddress address = string.IsNullOrEmpty(host) ? IPAddress.Loopback : IPAddress.Parse(host);
            listener = new TcpListener(address, 0);
            listener.Start();
            BaseUrl = string.Format("http://{0}:{1}/", address, ((IPEndPoint)listener.LocalEndpoint).Port);

            string folder = Environment.GetEnvironmentVariable(MediaFolderSetting);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            }
            devices = new List<StandInDevice> { new StandInRenderer(), new StandInServer(folder) };
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private static void Serve()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(state => Answer(client));
            }
        }

        /// <summary>
        /// Answers one HTTP GET with the device document or file at its path, else 404.
        /// </summary>
        private static void Answer(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] request = (reader.ReadLine() ?? "").Split(' ');
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                    }

                    byte[] body = null;
                    string contentType = null;
                    if (request.Length >= 2 && (request[0] == "GET" || request[0] == "HEAD"))
                    {
                        string path = request[1].Split('?')[0];
                        foreach (StandInDevice device in Devices)
                        {
                            body = body ?? device.Get(path, out contentType);
                        }
                    }

                    string header = body == null
                        ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                        : string.Format("HTTP/1.1 200 OK\r\nContent-Type: {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", contentType, body.Length);
                    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    if (body != null && request[0] == "GET")
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                // A client that hangs up early, as the program's reachability check does, ends
                // its answer.
            }
        }
    }

    internal class StandInService : IUPnPService
    {
        public string ServiceTypeIdentifier { get; set; }
    }

    /// <summary>
    /// A stand-in device: a UPNPLib device, the toolkit's device and its description document.
    /// </summary>
    internal abstract class StandInDevice : UPnPDevice, UPNPAVTOOLKITlib.IUPnPDevice, IUPnPDeviceDocumentAccess
    {
        private readonly string name;

        protected StandInDevice(string deviceType, string name, string friendlyName, params string[] serviceTypes)
        {
            this.name = name;
            DeviceType = deviceType;
            FriendlyName = friendlyName;
            Services = serviceTypes.Select(s => (IUPnPService)new StandInService { ServiceTypeIdentifier = s }).ToList();
            using (MD5 md5 = MD5.Create())
            {
                // The UDN is a hash of the machine name and device name, so it stays the same
                // across runs on one machine. The library instead reads a device's UDN from the
                // description the device publishes.
                UniqueDeviceName = "uuid:" + new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + name)));
            }
        }

        public string DeviceType { get; private set; }
        public string UniqueDeviceName { get; private set; }
        public string FriendlyName { get; private set; }
        public string Description { get { return "In-process stand-in " + name; } }
        public string ModelName { get { return "Stand-in " + name; } }
        public string ModelNumber { get { return "1.0"; } }
        public IList<IUPnPService> Services { get; private set; }

        public string GetDocumentURL()
        {
            return StandInNetwork.BaseUrl + name + ".xml";
        }

        /// <summary>
        /// The body served at path, or null; the device serves its description document.
        /// </summary>
        public virtual byte[] Get(string path, out string contentType)
        {
            contentType = "text/xml";
            if (path != "/" + name + ".xml")
            {
                return null;
            }
            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            // This description has fewer elements than the UPnP Device Architecture requires. It
            // has no specVersion, and each service gives only its serviceType, without serviceId,
            // SCPDURL, controlURL or eventSubURL.
            var description = new XElement(ns + "root",
                new XElement(ns + "device",
                    new XElement(ns + "deviceType", DeviceType),
                    new XElement(ns + "friendlyName", FriendlyName),
                    new XElement(ns + "modelName", ModelName),
                    new XElement(ns + "modelNumber", ModelNumber),
                    new XElement(ns + "UDN", UniqueDeviceName),
                    new XElement(ns + "serviceList", Services.Select(s => new XElement(ns + "service",
                        new XElement(ns + "serviceType", s.ServiceTypeIdentifier))))));
            return Encoding.UTF8.GetBytes(description.ToString());
        }
    }
}
