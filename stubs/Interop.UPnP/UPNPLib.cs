// Stand-in for the Windows UPnP API (the UPNPLib COM interop): the device finder and the device,
// service and document interfaces the program calls. The finder reports the devices of the
// in-process stand-in network (StandInNetwork.cs) instead of searching the LAN with SSDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using StandIn;

namespace UPNPLib
{
    public interface UPnPDevice
    {
        string UniqueDeviceName { get; }
        string FriendlyName { get; }
        string Description { get; }
        string ModelName { get; }
        string ModelNumber { get; }
        IList<IUPnPService> Services { get; }
    }

    public interface IUPnPService
    {
        string ServiceTypeIdentifier { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }

    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int lFindData, UPnPDevice pDevice);
        void DeviceRemoved(int lFindData, string bstrUDN);
        void SearchComplete(int lFindData);
    }

    public interface IUPnPDeviceFinderAddCallbackWithInterface
    {
        void DeviceAddedWithInterface(int lFindData, UPnPDevice pDevice, ref Guid pguidInterface);
    }

    public interface IUPnPDeviceFinder
    {
        int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback);
        void StartAsyncFind(int lFindData);
        void CancelAsyncFind(int lFindData);
    }

    public interface IUPnPHttpHeaderControl
    {
        void AddRequestHeaders(string bstrHttpHeaders);
    }

    public interface IUPnPAddressFamilyControl
    {
        void SetAddressFamily(int dwFlags);
    }

    public class UPnPDeviceFinderClass : IUPnPDeviceFinder, IUPnPHttpHeaderControl, IUPnPAddressFamilyControl
    {
        private class AsyncFind
        {
            public string Type;
            public object Callback;
            public bool Cancelled;
        }

        private readonly Dictionary<int, AsyncFind> finds = new Dictionary<int, AsyncFind>();
        private int nextFind;

        public string RequestHeaders { get; private set; }

        public int AddressFamily { get; private set; }

        public int CreateAsyncFind(string bstrTypeURI, int dwFlags, object punkDeviceFinderCallback)
        {
            if (!(punkDeviceFinderCallback is IUPnPDeviceFinderCallback))
            {
                throw StandInNetwork.Error("The callback is not an IUPnPDeviceFinderCallback.");
            }
            lock (finds)
            {
                finds.Add(++nextFind, new AsyncFind { Type = bstrTypeURI, Callback = punkDeviceFinderCallback });
                return nextFind;
            }
        }

        /// <summary>
        /// Reports each stand-in device of the find's type from a pool thread, as the real finder
        /// reports from its own threads, and then the end of the search.
        /// </summary>
        public void StartAsyncFind(int lFindData)
        {
            AsyncFind find;
            lock (finds)
            {
                if (!finds.TryGetValue(lFindData, out find))
                {
                    throw StandInNetwork.Error("Unknown find " + lFindData);
                }
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                Guid loopback = LoopbackInterface();
                foreach (StandInDevice device in StandInNetwork.Devices.Where(d => d.DeviceType == find.Type))
                {
                    if (find.Cancelled)
                    {
                        return;
                    }
                    var withInterface = find.Callback as IUPnPDeviceFinderAddCallbackWithInterface;
                    if (withInterface != null)
                    {
                        withInterface.DeviceAddedWithInterface(lFindData, device, ref loopback);
                    }
                    else
                    {
                        ((IUPnPDeviceFinderCallback)find.Callback).DeviceAdded(lFindData, device);
                    }
                }
                if (!find.Cancelled)
                {
                    ((IUPnPDeviceFinderCallback)find.Callback).SearchComplete(lFindData);
                }
            });
        }

        public void CancelAsyncFind(int lFindData)
        {
            lock (finds)
            {
                AsyncFind find;
                if (finds.TryGetValue(lFindData, out find))
                {
                    find.Cancelled = true;
                    finds.Remove(lFindData);
                }
            }
        }

        public void AddRequestHeaders(string bstrHttpHeaders)
        {
            // Here the headers are only stored; the Windows finder adds them to the HTTP requests
            // it makes.
            RequestHeaders += bstrHttpHeaders;
        }

        public void SetAddressFamily(int dwFlags)
        {
            // Only recorded: this stub reports the same devices whatever family is set, whereas
            // Windows limits discovery to the chosen address family.
            AddressFamily = dwFlags;
        }

        /// <summary>
        /// The loopback interface's GUID where the system names interfaces by GUID, else empty.
        /// </summary>
        private static Guid LoopbackInterface()
        {
            Guid id = Guid.Empty;
            NetworkInterface loopback = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            if (loopback != null)
            {
                Guid.TryParse(loopback.Id, out id);
            }
            return id;
        }
    }
}
