// Stand-in for the UPnP AV toolkit's service wrappers (UPNPAVTOOLKITlib): ContentDirectory,
// ConnectionManager, RenderingControl and AVTransport, answered by the stand-in devices of
// StandInNetwork.cs instead of SOAP calls. A failed action throws COMException, as the toolkit
// does.
using System.Collections.Generic;
using StandIn;

namespace UPNPAVTOOLKITlib
{
    public interface IUPnPDevice
    {
        string ModelName { get; }
        string ModelNumber { get; }
    }

    public interface IEventSink2
    {
        void OnStateChangedLong(string pszStateVariableName, int nValue);
        void OnStateChangedLongWithChannel(string pszStateVariableName, string pszChannel, int nValue);
        void OnStateChangedString(string pszStateVariableName, string pszValue);
    }

    public interface IUPnPEventSink
    {
    }

    // The toolkit's own interfaces of its AVTransport wrapper; the program implements them in
    // TransportHelper and calls nothing through them.
    public interface AVTransport
    {
    }

    public interface IUPnPService_AVTransport1
    {
    }

    public interface IAVTransportInit
    {
    }

    public interface IUPnPEventSource
    {
    }

    public interface IUPnPEventSource2
    {
    }

    /// <summary>
    /// A wrapper of one of the stand-in renderer's services; its actions fail until the
    /// ConnectionManager's Init binds it to the renderer.
    /// </summary>
    public abstract class BoundRendererService
    {
        private readonly string serviceName;

        internal BoundRendererService(string serviceName)
        {
            this.serviceName = serviceName;
        }

        internal StandInRenderer Renderer { get; set; }

        internal StandInRenderer Bound
        {
            get
            {
                if (Renderer == null)
                {
                    throw StandInNetwork.Error(serviceName + " is not bound to a renderer.");
                }
                return Renderer;
            }
        }
    }

    public class ContentDirectoryClass
    {
        private StandInServer server;

        public void Init(IUPnPDevice device)
        {
            server = device as StandInServer;
            if (server == null)
            {
                throw StandInNetwork.Error("The device has no ContentDirectory service.");
            }
        }

        public void Browse(string objectId, string browseFlag, string filter, uint startingIndex, uint requestedCount,
            string sortCriteria, ref string result, ref uint numberReturned, ref uint totalMatches, ref uint updateId)
        {
            // In this stub, filter and sortCriteria are ignored. The UPnP ContentDirectory Browse
            // action instead passes Filter and SortCriteria to the server, which uses them to
            // limit the returned properties and to order the results.
            Server.Browse(objectId, browseFlag, startingIndex, requestedCount, out result, out numberReturned, out totalMatches);
            updateId = Server.SystemUpdateId;
        }

        public void Search(string containerId, string searchCriteria, string filter, uint startingIndex, uint requestedCount,
            string sortCriteria, ref string result, ref uint numberReturned, ref uint totalMatches, ref uint updateId)
        {
            // As with Browse, filter and sortCriteria are ignored here, while the standard Search
            // action sends them to the server.
            Server.Search(containerId, searchCriteria, startingIndex, requestedCount, out result, out numberReturned, out totalMatches);
            updateId = Server.SystemUpdateId;
        }

        private StandInServer Server
        {
            get
            {
                if (server == null)
                {
                    throw StandInNetwork.Error("ContentDirectory is not initialized.");
                }
                return server;
            }
        }
    }

    public class AVConnectionManagerClass : BoundRendererService
    {
        public AVConnectionManagerClass()
            : base("ConnectionManager")
        {
        }

        /// <summary>
        /// Binds the transport and rendering control wrappers to the renderer's services.
        /// </summary>
        public void Init(IUPnPDevice renderer, IUPnPDevice server, AVTransportClass avTransport, RenderingControlClass renderingControl)
        {
            Renderer = renderer as StandInRenderer;
            if (Renderer == null)
            {
                throw StandInNetwork.Error("The device is not a media renderer.");
            }
            avTransport.Renderer = Renderer;
            renderingControl.Renderer = Renderer;
        }

        public void GetProtocolInfo(ref string source, ref string sink)
        {
            source = "";
            sink = Bound.SinkProtocolInfo;
        }

        public void PrepareForConnection(string remoteProtocolInfo, string peerConnectionManager, int peerConnectionId,
            string direction, ref int connectionId, ref int avTransportId, ref int renderingControlId)
        {
            connectionId = Bound.PrepareForConnection(remoteProtocolInfo, direction);
            avTransportId = StandInRenderer.InstanceId;
            renderingControlId = StandInRenderer.InstanceId;
        }
    }

    public class RenderingControlClass : BoundRendererService
    {
        public RenderingControlClass()
            : base("RenderingControl")
        {
        }

        /// <summary>
        /// This action and the other actions of this class ignore instanceId, so every call reaches
        /// the renderer's single instance. In the UPnP RenderingControl service, the InstanceID
        /// argument selects which virtual instance an action applies to.
        /// </summary>
        public void Advise(int instanceId, IEventSink2 subscriber)
        {
            Bound.Advise(Bound.RenderingSinks, subscriber);
        }

        public void Unadvise(int instanceId, IEventSink2 subscriber)
        {
            Bound.Unadvise(Bound.RenderingSinks, subscriber);
        }

        public void SetMute(uint instanceId, string channel, bool desiredMute)
        {
            Bound.SetMute(channel, desiredMute);
        }

        public void GetMute(uint instanceId, string channel, ref bool currentMute)
        {
            currentMute = Bound.GetMute(channel);
        }

        public void SetVolume(uint instanceId, string channel, ushort desiredVolume)
        {
            Bound.SetVolume(channel, desiredVolume);
        }

        public void GetVolume(uint instanceId, string channel, ref ushort currentVolume)
        {
            currentVolume = Bound.GetVolume(channel);
        }
    }
}
