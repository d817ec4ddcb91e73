/*
 * Drives a UPnP AV media renderer through the toolkit's connection manager, AVTransport and
 * RenderingControl objects: Play, Pause, Stop, Resume, Seek, volume, mute and transport-state
 * queries. Most public actions first probe the renderer with a TCP connect, re-subscribe to its
 * events if needed and initialize the COM wrappers on first use, and only then issue the transport
 * call. When SetAVTransportURI or Play fails inside Play, two dispatcher timers retry every half
 * second and report the final outcome through IDataProviderEvents.InvokeActionFinished. Renderer
 * events arrive through IEventSink2 and are forwarded to the event provider, with the
 * transport-actions value routed through a moderated sink.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using MediaController.Classes;
using MediaController.DeviceSpecific;
using MediaController.Models;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Security.Policy;
using UPNPAVTOOLKITlib;
namespace MediaController.Datasources
{
    /// <summary>
    /// Passes itself to Advise on both the transport and rendering services, so the IEventSink2
    /// callbacks below receive that renderer's state changes while fEventsAttached is true.
    /// </summary>
    public class RendererControl : IDisposable, UPNPAVTOOLKITlib.IEventSink2
    {
        /// <summary>
        /// Sixty attempts at the 0.5 s play-timer interval give the renderer roughly 30 seconds to
        /// accept Play before a failure is reported.
        /// </summary>
        const int MAX_RETRY_PLAY_COUNT = 60;
        /// <summary>
        /// Five attempts at 0.5 s spacing, so the URI retry gives up on the sixth tick, about 3
        /// seconds after it starts.
        /// </summary>
        const int MAX_RETRY_SETAVTRANSPORTURI_COUNT = 5;
        //INITIALIZED  -> check for first Start
        bool disposed;
        /// <summary>
        /// Set only after Init has created the service objects and connectionManager.Init
        /// succeeded, and cleared by Dispose; almost every public member returns a negative or
        /// neutral answer while it is false.
        /// </summary>
        bool isInit;
            /// <summary>
            /// The instance ids stay -1 until PrepareForConnection fills them. They are cast to
            /// uint when the services are called, so -1 becomes uint.MaxValue in the default
            /// unchecked context.
            /// </summary>
            int transportInstanceId = -1;
        int rendererInstanceId = -1;
        /// <summary>
        /// A connID below zero is what makes Play and ReattachEvents prepare a new connection.
        /// </summary>
        int connID = -1;
        /// <summary>
        /// Item of the last Play that got past the resume check; the Can* properties return false
        /// while it is null, and Play compares against it by reference to decide whether to resume.
        /// </summary>
        private  PlayListItem currentItem;
        /// <summary>
        /// Upper-cased transport state from the last GetCurrentState call, or STOPPED when the
        /// renderer could not be queried.
        /// </summary>
        private  string currentState;
        private  string currentActions;
        /// <summary>
        /// True while this object is advised on both the transport and rendering services;
        /// VerifyDeviceAccessible, Stop and DetachEvent clear it, and ReattachEvents and Play set
        /// it again.
        /// </summary>
        private bool fEventsAttached;
        /// <summary>
        /// Protocol of the resolution chosen by the last Play; ReattachEvents reuses it when it has
        /// to prepare a connection again.
        /// </summary>
        private string lastProto;
        AVConnectionManagerClass connectionManager = new AVConnectionManagerClass();
        TransportHelper transport;
        RenderingControlClass rendererClass = new RenderingControlClass();
        private UPNPAVTOOLKITlib.IUPnPDevice currentRenderer;
        private UPNPAVTOOLKITlib.IUPnPDevice currentServer;
        const int deviceLostCountFlag = 3;
        /// <summary>
        /// Transport actions as last reported by the renderer; its PropertyChanged handler forwards
        /// the value to the event provider.
        /// </summary>
        private ModeratedPropertySink<string> transportActions = new ModeratedPropertySink<string>(1000);
        /// <summary>
        /// Only the constructor and ReattachEvents set this sink; TransportState events from the
        /// renderer are logged by StateChanged but not stored here.
        /// </summary>
        private ModeratedPropertySink<string> transportState = new ModeratedPropertySink<string>(1000);
        private ILog LogProvider;
        private IDataProviderEvents EventProvider;
        private TimeSpan currentTrackDuration;
        /// <summary>
        /// URI and metadata of the last Play, kept so the SetAVTransportURI retry timer can send
        /// them again.
        /// </summary>
        private string strCurrentURI;
        private string strCurrentURIMetadata;


        /// <summary>
        /// A DispatcherTimer created this way ticks on the dispatcher of the thread that built this
        /// object, so the retry ticks run there and need that dispatcher to be running.
        /// </summary>
        System.Windows.Threading.DispatcherTimer timer_callSetAVTransportURI = new DispatcherTimer();
        System.Windows.Threading.DispatcherTimer timer_callPlay = new DispatcherTimer();

        /// <summary>
        /// The retry counters count ticks since their timer was started and go back to zero on
        /// success or once the limit is exceeded.
        /// </summary>
        int currentRetryPlayCount;
        int currentRetrySetAVTransportCount;


        /// <summary>
        /// Item whose GUID the play retry timer reports on success; Play sets it on every call
        /// before any check.
        /// </summary>
        public PlayListItem TryPlay_PlayListItem { get; set; }
        #region 何で入り込んだのかわかんないヤツ
        /// <summary>
        /// Each tick counts one attempt, and the count is checked before trying, so with a limit of
        /// 5 the sixth tick stops the timer and reports a failed Play instead of calling the
        /// renderer.
        /// </summary>
        void timer_callSetAVTransportURI_Tick(object sender, EventArgs e)
        {
            currentRetrySetAVTransportCount++;

            if (currentRetrySetAVTransportCount > MAX_RETRY_SETAVTRANSPORTURI_COUNT)
            {
                if (timer_callSetAVTransportURI.IsEnabled)
                {
                    timer_callSetAVTransportURI.Stop();
                }
                currentRetrySetAVTransportCount = 0;
                EventProvider.InvokeActionFinished("Play", false);
            }
            else
            {
                // On success the URI timer is stopped and the play timer takes over; Play is not
                // called here, so the first Play attempt follows half a second later.
                try
                {

                    transport.SetAVTransportURI((uint)transportInstanceId, this.strCurrentURI, this.strCurrentURIMetadata);
                    currentRetrySetAVTransportCount = 0;
                    if (timer_callSetAVTransportURI.IsEnabled)
                    {
                        timer_callSetAVTransportURI.Stop();
                    }
                    StartTimerToCallPlay();
                    return;
                }
                catch (Exception ex)
                {
                    // An exception leaves the timer running, so the next tick tries again.
                    ex.StackTrace.ToString();
                }
            }



        }
        /// <summary>
        /// Same pattern as the URI retry, with up to 60 attempts; success reports the Play as
        /// finished with the GUID of TryPlay_PlayListItem.
        /// </summary>
        void timer_callPlay_Tick(object sender, EventArgs e)
        {
            currentRetryPlayCount++;

            if (currentRetryPlayCount > MAX_RETRY_PLAY_COUNT)
            {
                if (timer_callPlay.IsEnabled)
                {
                    timer_callPlay.Stop();
                }
                currentRetryPlayCount = 0;
                EventProvider.InvokeActionFinished("Play", false);
            }
            else
            {
                try
                {

                    // The second argument is the UPnP Speed value for normal playback.
                    transport.Play((uint)transportInstanceId, "1");
                    if (timer_callPlay.IsEnabled)
                    {
                        timer_callPlay.Stop();
                    }
                    currentRetryPlayCount = 0;
                    EventProvider.InvokeActionFinished("Play", true, TryPlay_PlayListItem.GUID);
                    return;
                }
                catch (Exception ex)
                {
                    ex.StackTrace.ToString();
                }
            }
        }
        #endregion
        /// <summary>
        /// Timers and a first transport helper are built here, but Init replaces the connection
        /// manager, rendering and transport objects, so no renderer is addressed until Init runs.
        /// </summary>
        public RendererControl(ILog logger, IDataProviderEvents events)
        {
            timer_callSetAVTransportURI.Interval = TimeSpan.FromSeconds(0.5);
            timer_callSetAVTransportURI.Tick += timer_callSetAVTransportURI_Tick;

            timer_callPlay.Interval = TimeSpan.FromSeconds(0.5);
            timer_callPlay.Tick += timer_callPlay_Tick;

            currentTrackDuration = TimeSpan.FromSeconds(0);
            LogProvider = logger;
            EventProvider = events;

            transport = new TransportHelper(new AVTransportClass(), logger);
            // These initial values are set before the PropertyChanged handlers are attached below,
            // so they are not pushed to the event provider.
            transportActions.SetValue("");
            transportActions.SetValue("INIT_NONE_ACTIONS");

            transportState.SetValue("");

            transportActions.PropertyChanged += transportActions_PropertyChanged;
            transportState.PropertyChanged += transportState_PropertyChanged;

        }

        /// <summary>
        /// Queries the renderer each time through GetCurrentState. A null or empty state, IDLE,
        /// NO_MEDIA_PRESENT and STOPPED count as playable; PLAYING, PAUSED_PLAYBACK, TRANSITIONING
        /// and any other state do not.
        /// </summary>
        public bool CanPlay
        {
            get
            {
                if (!isInit)
                {
                    return false;
                }

                if (currentItem == null)
                {
                    return false;
                }

                GetCurrentState();

                if (string.IsNullOrEmpty(currentState))
                {
                    return true;
                }

                if (currentState.Equals("IDLE"))
                {
                    return true;
                }

                if (currentState.Equals("NO_MEDIA_PRESENT"))
                {
                    return true;
                }

                if (currentState.Equals("STOPPED"))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True for every refreshed state except IDLE and STOPPED, so an unreachable renderer,
        /// whose state becomes STOPPED, is not stopped.
        /// </summary>
        public bool CanStop
        {
            get
            {
                if (!isInit)
                {
                    return false;
                }

                if (currentItem == null)
                {
                    return false;
                }

                GetCurrentState();

                if (currentState.Equals("IDLE"))
                {
                    return false;
                }

                if (currentState.Equals("STOPPED"))
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Only a refreshed state of PLAYING allows Pause.
        /// </summary>
        public bool CanPause
        {
            get
            {
                if (!isInit)
                {
                    return false;
                }

                if (currentItem == null)
                {
                    return false;
                }

                GetCurrentState();

                if (currentState.Equals("PLAYING"))
                {
                    return true;
                }

                return false;
            }
        }

        public bool CanResume
        {
            get
            {
                if (!isInit)
                {
                    return false;
                }

                if (currentItem == null)
                {
                    return false;
                }

                GetCurrentState();

                // Without a prepared transport instance nothing is resumable.
                if (transportInstanceId != -1)
                {


                    currentActions = transportActions.Value;


                    // Picture tracks count as resumable whatever the transport state.
                    if (currentItem.IsPictureTrack)
                    {
                        return true;
                    }

                    if (currentState.Equals("PAUSED_PLAYBACK"))
                    {
                        // Resume is allowed from PAUSED_PLAYBACK when the newest reported actions
                        // contain Play, or when the sink still holds INIT_NONE_ACTIONS because no
                        // actions have arrived since it was reset.
                        if (transportActions.NewValue.Contains("Play")
                            || currentActions.Equals("INIT_NONE_ACTIONS"))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        #region Fix for Perma Stopped
        /// <summary>
        /// Every state other than paused, playing and transitioning, including IDLE and
        /// NO_MEDIA_PRESENT, counts as Stopped. Events are re-attached after the query, so a
        /// dropped subscription is restored whenever the state is polled.
        /// </summary>
        public PlayState GetPlayState()
        {

            GetCurrentState();
            ReattachEvents();
            switch (currentState)
            {
                case "PAUSED_PLAYBACK":
                    {
                        return PlayState.Pause;
                    }

                case "PLAYING":
                    {
                        return PlayState.Play;
                    }

                case "TRANSITIONING":
                    {
                        return PlayState.Transitioning;
                    }

                default:
                    {
                        return PlayState.Stopped;
                    }
            }
        }

        /// <summary>
        /// Returns zero duration and position before Init, when the renderer is neither playing nor
        /// paused, or when a SystemException occurs.
        /// </summary>
        public PlayListItemPosition GetCurrentTrackPosition(UPNPAVTOOLKITlib.IUPnPDevice renderer)
        {
            uint u4TrackNumber = 0;
            int pi4RelCount = 0,
                pi4AbsCount = 0;
            string pbstrTrackDuration = "",
                pbstrRelTime = "",
                pbstrAbsTime = "",
                pbstrTrackMetaData = "",
                pbstrTrackURI = "";

            if (!isInit)
            {
                return new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
            }

            try
            {
                // The passed renderer is probed here, while GetPlayState below probes
                // currentRenderer again.
                VerifyDeviceAccessible(renderer);
                ReattachEvents();

                PlayState state = this.GetPlayState();
                if (state == PlayState.Play || state == PlayState.Pause)
                {
                    transport.GetPositionInfo((uint)transportInstanceId, ref u4TrackNumber, ref pbstrRelTime, ref pbstrTrackDuration, ref pbstrTrackMetaData, ref pbstrAbsTime, ref pbstrTrackURI, ref pi4AbsCount, ref pi4RelCount);
                    // The strings come back in the toolkit's order (TrackDuration, TrackMetaData,
                    // TrackURI, RelTime, AbsTime), so pbstrRelTime holds the track duration and
                    // pbstrAbsTime the relative time. A zero duration is replaced by
                    // currentTrackDuration. A parse failure is caught below and gives a zero
                    // position.
                    TimeSpan timeSpan = TimeSpan.Parse(pbstrRelTime);
                    if (timeSpan.TotalSeconds == 0)
                    {
                        // currentTrackDuration is set only in the constructor, to zero, so this
                        // fallback keeps the duration at zero.
                        timeSpan = currentTrackDuration;

                    }
                    return new PlayListItemPosition(timeSpan, TimeSpan.Parse(pbstrAbsTime));
                }
            }
            catch (SystemException)
            {
                // SOAP errors
            }

            return new PlayListItemPosition(TimeSpan.Zero, TimeSpan.Zero);
        }
        #endregion
        /// <summary>
        /// Any failure, including a renderer that does not expose the device document or a URL that
        /// does not parse, ends in the catch block and a StandardErrorException with
        /// StandardError.Play.
        /// </summary>
        private void VerifyDeviceAccessible(UPNPAVTOOLKITlib.IUPnPDevice renderer)
        {
            TcpClient tcpClient = new TcpClient();

            try
            {
                UPNPLib.IUPnPDeviceDocumentAccess da = (UPNPLib.IUPnPDeviceDocumentAccess)renderer;
                var uri = new Uri(da.GetDocumentURL());
                var token = tcpClient.BeginConnect(uri.Host, uri.Port, null, null);
                // This waits up to 6000 ms for a TCP connection to the host and port of the device
                // description URL. The renderer counts as reachable only if the connection
                // completes within that time and succeeds; EndConnect throws for a refused one.
                bool success = token.AsyncWaitHandle.WaitOne(6000);
                if (!success || !token.IsCompleted)
                {
                    throw new StandardErrorException(StandardError.Play);
                }
                tcpClient.EndConnect(token);
            }
            catch (Exception)
            {
                //レンダラと接続できないときの対処
                //無いよりはマシなはずだが・・・

                if (fEventsAttached)
                {
                    // Unsubscribes and drops the transport and connection manager so the next
                    // ReattachEvents, seeing connID below zero and no connection manager, rebuilds
                    // every service object and prepares a new connection. rendererClass and
                    // rendererInstanceId stay as they are until that rebuild.
                    rendererClass.Unadvise(this.rendererInstanceId, this);
                    transport.Unadvise(this.transportInstanceId, this);
                    fEventsAttached = false;
                    transport = null;
                    connectionManager = null;
                    this.connID = -1;
                    this.transportInstanceId = -1;
                }
                throw new StandardErrorException(StandardError.Play);
            }
            finally
            {
                // The probe connection is closed whether or not it succeeded; it serves only to
                // test reachability.
                tcpClient.Close();
            }




        }

        /// <summary>
        /// Refreshes currentState from GetTransportInfo and upper-cases it, so the comparisons
        /// elsewhere match whatever casing the renderer sends. Before Init or without a transport
        /// instance the state is STOPPED, and an unreachable renderer also yields STOPPED.
        /// </summary>
        private void GetCurrentState()
        {
            if ((isInit) && (transportInstanceId != -1))
            {
                if (!disposed)
                {
                    string currentTransportState = "";
                    string currentTransportStatus = "";
                    string currentSpeed = "";
                    try
                    {
                        VerifyDeviceAccessible(currentRenderer);
                        transport.GetTransportInfo((uint)transportInstanceId, ref currentTransportState, ref currentTransportStatus, ref currentSpeed);
                        currentState = currentTransportState.ToUpperInvariant();
                    }
                    catch (StandardErrorException ex)
                    {
                        LogProvider.WriteEvent("GetCurrentState", ex);
                        currentState = "STOPPED";
                    }
                    catch(SystemException ex)
                    {
                        // This second probe runs inside a catch block, so an exception it throws
                        // leaves GetCurrentState and reaches the caller, such as a Can* property.
                        VerifyDeviceAccessible(currentRenderer);
                        LogProvider.WriteEvent("GetCurrentState", ex);
                        currentState = "STOPPED";
                    }
                }
            }
            else
            {
                currentState = "STOPPED";
            }
        }
        #region Fix for Volume Not Supported
        /// <summary>
        /// Acts on the Master channel; returns false before Init or when the call fails, without
        /// logging.
        /// </summary>
        public bool SetMute(bool fMute)
        {
            if (isInit)
            {
                try
                {
                    rendererClass.SetMute((uint)rendererInstanceId, "Master", fMute);

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null before Init but false when the renderer call fails, so false alone does not
        /// show that the mute state could be read.
        /// </summary>
        public bool? GetMute()
        {
            if (isInit)
            {
                try
                {
                    bool pbCurrentMute = false;

                    rendererClass.GetMute((uint)rendererInstanceId, "Master", ref pbCurrentMute);

                    return pbCurrentMute;
                }
                catch
                {
                    return false;
                }
            }

            return null;
        }

        /// <summary>
        /// The volume is truncated to ushort, so 37.8 sends 37; values outside 0 to 65535 give an
        /// unspecified result in the default unchecked context.
        /// </summary>
        public bool SetVolume(double volume)
        {
            if (isInit)
            {
                try
                {
                    ushort currentVolume = 0;

                    rendererClass.SetVolume((uint)rendererInstanceId, "Master", (ushort)volume);
                    // The read-back value is discarded, but a renderer that accepts SetVolume and
                    // fails GetVolume still makes this method return false.
                    rendererClass.GetVolume((uint)rendererInstanceId, "Master", ref currentVolume);

                    return true;
                }
                catch (SystemException ex)
                {
                    //Volume isn't supported
                    LogProvider.WriteEvent("SetVolume", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the Master volume, or -1 before Init or when the renderer does not answer the
        /// query.
        /// </summary>
        public double GetVolume()
        {
            if (isInit)
            {
                try
                {
                    ushort currentVolume = 0;

                    rendererClass.GetVolume((uint)rendererInstanceId, "Master", ref currentVolume);


                    return currentVolume;
                }
                catch (SystemException ex)
                {
                    //Volume isn't supported
                    LogProvider.WriteEvent("GetVolume", ex);
                }
            }

            return -1;
        }
        #endregion
        #region Fix for Perma Stopped
        /// <summary>
        /// Stopping first restarts the interval, so the first retry comes a full half second after
        /// this call. The attempt counter is not reset here.
        /// </summary>
        void StartTimerToCallSetAVTransportURI()
        {
            if (timer_callSetAVTransportURI.IsEnabled)
            {
                timer_callSetAVTransportURI.Stop();
            }
            timer_callSetAVTransportURI.Start();
        }
        void StartTimerToCallPlay()
        {
            if (timer_callPlay.IsEnabled)
            {
                timer_callPlay.Stop();
            }
            timer_callPlay.Start();
        }


        /// <summary>
        /// The result code is OK with the item's GUID when Play succeeded directly. It is Delay when
        /// a retry timer has taken over and will report later, and FAILED on failure.
        /// </summary>
        public InvokeResult Play(UPNPAVTOOLKITlib.IUPnPDevice renderer, IPAddress associatedIP, UPNPAVTOOLKITlib.IUPnPDevice server, PlayListItem item)
        {
            // The item is recorded before any check, so the play retry timer reports its GUID even
            // when this call returns Delay.
            TryPlay_PlayListItem = item;
            LogProvider.WriteEvent("\nRendererControl::Play() called.\n");
            currentServer = server;
            currentRenderer = renderer;

            try
            {
                // An unreachable renderer or a failed re-subscription makes Play fail at once,
                // before Init is tried.
                VerifyDeviceAccessible(currentRenderer);
                ReattachEvents();
            }
            catch
            {
                LogProvider.WriteEvent("\nRendererControll::Play() return flag_0");
                return InvokeResult.GetNewInstance(InvokeResult.FAILED, null);
            }

            if (!isInit)
            {
                Init(renderer, server);
            }

            if (!isInit)
            {
                LogProvider.WriteEvent("\nRendererControll::Play() return flag_1");
                return InvokeResult.GetNewInstance(InvokeResult.FAILED, null);
            }

            try
            {
                // Resume applies only when the same PlayListItem object, compared by reference,
                // can be resumed on the renderer; a failed Resume returns FAILED rather than
                // starting the item over.
                if (CanResume && item == this.currentItem)
                {
                    if (!this.Resume(renderer, server, item))
                    {
                        return InvokeResult.GetNewInstance(InvokeResult.FAILED, null);
                    }
                    return InvokeResult.GetNewInstance(InvokeResult.OK, TryPlay_PlayListItem.GUID);
                }
                else
                {
                    this.currentItem = item;
                    //Protocol Info part

                    string sRendererSinkProto = "", sRendererSourceProto = "";
                    // The sink protocols are what the renderer accepts, and only those are matched
                    // against the item's resources below.
                    connectionManager.GetProtocolInfo(ref sRendererSourceProto, ref sRendererSinkProto);

                    LogProvider.WriteEvent("Protocols available: {0}", sRendererSourceProto);
                    //Resolution Part
                    List<Resolution> itemResolutions = new List<Resolution>();
                    int i = 0;
                    // Resources are read by index from 0 until ResolutionHelper returns null; an
                    // item with none leaves the list empty and leads to FormatNotSupported.
                    while (true)
                    {
                        item.DataItem.FinishLoad();
                        Resolution resource = ResolutionHelper.LoadFromObject(item.DataItem.InternalObject, i);
                        if (resource == null)
                        {
                            break;
                        }

                        itemResolutions.Add(resource);
                        i += 1;
                    }
                    LogProvider.WriteEvent("GetProtocolInfo-ProtoSink {0}", sRendererSinkProto);
                    for(int resolutionIndex=0; resolutionIndex< itemResolutions.Count;resolutionIndex++)
                    { 
                        LogProvider.WriteEvent("GetProtocolInfo-AvailableResolutions {0},{1} \n",resolutionIndex, itemResolutions[resolutionIndex]);
                    }

                    ProtocolHelper protocolHelper = new ProtocolHelper(sRendererSinkProto, item);
                    List<Resolution> possibleMatchedResolutions = protocolHelper.GetPossibleMatches(itemResolutions);


                    if (possibleMatchedResolutions.Count == 0)
                    {
                        // This throw is outside the inner try, so the outer catch logs it and Play
                        // returns FAILED.
                        throw new StandardErrorException(StandardError.FormatNotSupported);
                    }

                    foreach(Resolution possibleMatchedResolution in possibleMatchedResolutions)
                    { 
                        LogProvider.WriteEvent("Selected Resolutions {0}\n", possibleMatchedResolution.ToString());
                    }


                    // The device shim may pick a preferred match for this renderer; when it
                    // returns null the first match is used.
                    Resolution match = DeviceShim.GetPreferredResolution(renderer, possibleMatchedResolutions);

                    if (match == null)
                    {
                        LogProvider.WriteLine("None got selected. Picking the first.\n");
                        match = possibleMatchedResolutions[0];
                    }
                    LogProvider.WriteEvent("Final Selected Resolution {0}\n", match.ToString());
                    //Resolution Part end

                    try
                    {
                        lastProto = match.Protocol;

                        // A connection is prepared only while connID is below zero; Stop,
                        // DetachEvent and a failed probe reset it so that a later call prepares a
                        // new one.
                        if (connID < 0)
                        {
                            connectionManager.PrepareForConnection(match.Protocol, "", 0, "Input", ref this.connID, ref this.transportInstanceId, ref this.rendererInstanceId);
                        }

                        if (!fEventsAttached)
                        {
                            //レンダラのイベントを取得するのに必要
                            //Buffer中のステートをとかそうなんちゃら。
                            rendererClass.Advise(rendererInstanceId, this);
                            //トランスポートの状態が変わったらイベント放つのに必要
                            //Bufferingの状態かなんか。
                            transport.Advise(this.transportInstanceId, this);
                            fEventsAttached = true;
                        }

                        #region fix for Perma-Stop Issue
                        try
                        {
                            // Whatever the renderer is playing is stopped before the new URI is
                            // set; a failure to stop is logged and ignored.
                            if (this.CanStop)
                            {
                                LogProvider.WriteEvent("\nCall stop\n");
                                transport.Stop((uint)transportInstanceId);
                                LogProvider.WriteEvent("\nStop succeeded\n");
                            }
                        }
                        catch (SystemException ex)
                        {
                            LogProvider.WriteEvent("\nStop Failed\n", ex);
                        }
                        #endregion


                        //===Custom Rendering start
                        //あとはSetAVTransportURIからPlayすれば音が鳴る


                        #region SetAVTransportURI-Part
                        string metadata = "";
                        // The metadata is fetched from the server with BrowseMetadata; if Browse
                        // fails it becomes empty rather than keeping the item's stored metadata.
                        UPNPAVTOOLKITlib.ContentDirectoryClass directory = new UPNPAVTOOLKITlib.ContentDirectoryClass();
                        directory.Init(server);
                        metadata = item.DataItem.Metadata;


                        UInt32 unUsed = 0, unUsed2 = 0, unUsed3 = 0;
                        try
                        {
                            directory.Browse(item.ID, "BrowseMetadata", "*", 0, 1, "", ref metadata, ref unUsed, ref unUsed2, ref unUsed3);
                        }
                        catch
                        {
                            metadata = "";
                        }
                        // Each namespace string gains a trailing slash only when no occurrence
                        // already has one; the second check keeps an existing slashed form from
                        // becoming a double slash. For example, the DIDL-Lite namespace followed
                        // directly by a closing quote gets a slash before the quote.
                        if (metadata.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite") && !metadata.Contains("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/"))
                        {
                            metadata = metadata.Replace("urn:schemas-upnp-org:metadata-1-0/DIDL-Lite", "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");

                        }
                        if (metadata.Contains("urn:schemas-upnp-org:metadata-1-0/upnp") && !metadata.Contains("urn:schemas-upnp-org:metadata-1-0/upnp/"))
                        {
                            metadata = metadata.Replace("urn:schemas-upnp-org:metadata-1-0/upnp", "urn:schemas-upnp-org:metadata-1-0/upnp/");

                        }
                        if (metadata.Contains("purl.org/dc/elements/1.1") && !metadata.Contains("purl.org/dc/elements/1.1/"))
                        {
                            metadata = metadata.Replace("purl.org/dc/elements/1.1", "purl.org/dc/elements/1.1/");

                        }
                        ResolutionHelper.SanitizeMetadata(ref metadata,possibleMatchedResolutions);
                        // The loopback host in resource URLs is replaced with
                        // Global.Current.PublicAddress, since the renderer would resolve the
                        // loopback host to itself.
                        string strCurrentURI = MediaController.Helper.UrlCleanup(match.Url).ToString();
                        string strCurrentURIMetadata = metadata.Replace("//127.0.0.1", "//" + Global.Current.PublicAddress.ToString());

                        #region fix for GDI+ exception
                        // The URI retry timer reads these fields, not the locals above.
                        this.strCurrentURI = strCurrentURI;
                        this.strCurrentURIMetadata = strCurrentURIMetadata;
                        #endregion


                        try
                        {
                            // The logged metadata substitutes associatedIP, while the value sent
                            // below uses the public address, so the two can differ.
                            LogProvider.WriteEvent("\nSetAVTransportURI_1 {0}, {1}",
                                Helper.UrlCleanup(match.Url),
                                metadata.Replace("//127.0.0.1", "//" + associatedIP.ToString()));
                            transport.SetAVTransportURI((uint)transportInstanceId, strCurrentURI, strCurrentURIMetadata);
                        }
                        catch (Exception ex)
                        {
                            LogProvider.WriteEvent("\nSetAVTransportURI_1_Exception {0}", ex.StackTrace);
                            // From here the timer owns the outcome and reports it through
                            // InvokeActionFinished; the caller only sees Delay.
                            StartTimerToCallSetAVTransportURI();
                            return InvokeResult.GetNewInstance(InvokeResult.Delay, null);
                        }
                        #endregion

                        #region Play-Part
                        try
                        {
                            // A failed direct Play hands over to the play timer, since the URI has
                            // already been accepted.
                            transport.Play((uint)this.transportInstanceId, "1");
                            LogProvider.WriteEvent("\nDirect call Play succeeded\n");
                            return InvokeResult.GetNewInstance(InvokeResult.OK, TryPlay_PlayListItem.GUID);
                        }
                        catch
                        {
                            StartTimerToCallPlay();
                            return InvokeResult.GetNewInstance(InvokeResult.Delay, null);
                        }
                        #endregion

                    }
                    catch (SystemException ex)
                    {
                        // Errors from the connection, event or metadata steps end here, and Play
                        // returns FAILED.
                        LogProvider.WriteEvent("Play1", ex);
                    }
                }
            }
            catch (Exception)
            {
                LogProvider.WriteEvent("Play2 failed\n");
            }

            LogProvider.WriteEvent("\nRendererControll::Play() return flag_4");
            return InvokeResult.GetNewInstance(InvokeResult.FAILED, null);
         }
        #endregion

        /// <summary>
        /// Does nothing when already attached or before Init. Otherwise it restores what Stop,
        /// DetachEvent or a failed probe removed: it recreates the service objects if the
        /// connection manager was dropped, prepares a connection with lastProto if connID is below
        /// zero, advises both services, refreshes the state and resets both sinks, pushing their
        /// values to the event provider directly.
        /// </summary>
        public void ReattachEvents()
        {
            if (!this.fEventsAttached && this.isInit)
            {
                if (this.connID < 0)
                {
                    if (this.connectionManager == null)
                    {
                        this.connectionManager = new AVConnectionManagerClass();
                        this.rendererClass = new RenderingControlClass();
                        var avTransport = new AVTransportClass();
                        this.transport = new TransportHelper(avTransport, this.LogProvider);
                        try
                        {
                            connectionManager.Init(currentRenderer, currentServer, avTransport, rendererClass);
                        }
                        catch (Exception e)
                        {
                            e.StackTrace.ToString();
                            connectionManager = null;
                            this.LogProvider.WriteEvent("\n===========AVConnectionManagerClass::init() failed============\n");
                            // A failed init leaves connectionManager null and the events detached,
                            // so the next call tries the whole rebuild again.
                            return;
                        }
                    }
                    try
                    {
                        // A failure here is swallowed, and the Advise calls below still run.
                        connectionManager.PrepareForConnection(lastProto, "", 0, "Input", ref this.connID, ref this.transportInstanceId, ref this.rendererInstanceId);
                    }
                    catch(Exception e)
                    {
                        e.StackTrace.ToString();
                    }
                }
                rendererClass.Advise(rendererInstanceId, this);
                transport.Advise(this.transportInstanceId, this);
                this.GetCurrentState();

                this.transportState.Reset(this.currentState, this.currentState);
                this.EventProvider.Update("TransportState", this.currentState);
                this.transportActions.Reset("INIT_NONE_ACTIONS", "INIT_NONE_ACTIONS");
                this.EventProvider.Update("CurrentTransportActions", "INIT_NONE_ACTIONS");
                fEventsAttached = true;
            }
        }

        /// <summary>
        /// Unsubscribes if attached, then always drops the service objects and connID;
        /// ReattachEvents or Init recreates them.
        /// </summary>
        public void DetachEvent()
        {
            if (fEventsAttached)
            {
                fEventsAttached = false;

                transport.Unadvise(this.transportInstanceId, this);
                rendererClass.Unadvise(this.rendererInstanceId, this);
            }
            transport = null;
            rendererClass = null;
            connectionManager = null;
            connID = -1;
        }

        /// <summary>
        /// Probes, re-subscribes and initializes in that order, then pauses only if the refreshed
        /// state is PLAYING. Returns false on any failure; the item argument is not used.
        /// </summary>
        public bool Pause(UPNPAVTOOLKITlib.IUPnPDevice renderer, UPNPAVTOOLKITlib.IUPnPDevice server, PlayListItem item)
        {
            currentServer = server;
            currentRenderer = renderer;

            try
            {
                VerifyDeviceAccessible(currentRenderer);
                ReattachEvents();
            }
            catch
            {
                return false;
            }

            if (!isInit)
            {
                Init(renderer, server);
            }

            if (!isInit)
            {
                return false;
            }

            if (CanPause)
            {
                try
                {
                    transport.Pause((uint)transportInstanceId);
                    return true;
                }
                catch (SystemException ex)
                {
                    LogProvider.WriteEvent("Pause", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// After a successful Stop the connection id is reset and events are unsubscribed, so the
        /// next action's ReattachEvents prepares a new connection with lastProto on the existing
        /// connection manager.
        /// </summary>
        public bool Stop(UPNPAVTOOLKITlib.IUPnPDevice renderer, UPNPAVTOOLKITlib.IUPnPDevice server, PlayListItem item)
        {
            currentServer = server;
            currentRenderer = renderer;

            try
            {
                VerifyDeviceAccessible(currentRenderer);
                ReattachEvents();
            }
            catch
            {
                return false;
            }

            if (!isInit)
            {
               Init(renderer, server);
            }
            #region fix for Perma-Stop Issue
            if (!isInit)
            {
                return false;
            }
            #endregion
            try
            {
                transport.Stop((uint)transportInstanceId);

                if (fEventsAttached)
                {
                    //Reset connection ID
                    connID = -1;
                    transport.Unadvise(transportInstanceId, this);
                    rendererClass.Unadvise(rendererInstanceId, this);
                    fEventsAttached = false;
                }
                return true;

            }
            catch (SystemException ex)
            {

                LogProvider.WriteEvent("Stop", ex);
            }

            return false;
        }

        /// <summary>
        /// Unlike Pause and Stop, this initializes before the reachability probe.
        /// </summary>
        public bool Resume(UPNPAVTOOLKITlib.IUPnPDevice renderer, UPNPAVTOOLKITlib.IUPnPDevice server, PlayListItem item)
        {
            currentServer = server;
            currentRenderer = renderer;

            if (!isInit)
            {
                Init(renderer, server);
            }

            if (!isInit)
            {
                return false;
            }

            try
            {
                VerifyDeviceAccessible(currentRenderer);
                ReattachEvents();
            }
            catch
            {
                return false;
            }

            if (CanResume)
            {
                try
                {
                    // When the renderer's position differs from the one stored on the item,
                    // playback restarts and then seeks to the stored position. Seek's result is
                    // ignored and Seek acts only in the PLAYING state, so this returns true even
                    // when no seek is made.
                    var Pitem = item.CurrentPosition.Position;
                    var currentPosition = this.GetCurrentTrackPosition(renderer).Position;
                    if (currentPosition != Pitem)
                    {
                        transport.Play((uint)transportInstanceId, "1");
                        this.Seek(renderer, Pitem);
                    }
                    else
                    {
                       transport.Play((uint)transportInstanceId, "1");
                    }
                    
                    return true;
                }
                catch (SystemException ex)
                {
                    LogProvider.WriteEvent("Resume", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false before Init, when the renderer is unreachable, when the media reports a
        /// zero duration, when not playing, when the actions do not allow seeking, or when the
        /// position is not below the track duration.
        /// </summary>
        public bool Seek(UPNPAVTOOLKITlib.IUPnPDevice renderer, TimeSpan position)
        {
            if (isInit)
            {

                try
                {
                    VerifyDeviceAccessible(currentRenderer);
                    ReattachEvents();
                }
                catch
                {
                    return false;
                }


                #region fix for Perma-Stop Issue
                UInt32 NrTracks = 0;
                string TrackDuration = "",
                    CurrentURI = "",
                    CurrentURIMetadata = "",
                    NextURI = "",
                    NextURIMetadata = "",
                    PlayMedium = "",
                    RecordMedium = "",
                    WriteStatus = "";
                #endregion
                try
                {
                    #region fix for Perma-Stop Issue
                    transport.GetMediaInfo((uint)transportInstanceId, ref NrTracks, ref TrackDuration, ref CurrentURI, ref CurrentURIMetadata, ref NextURI, ref NextURIMetadata, ref PlayMedium, ref RecordMedium, ref WriteStatus);
                    // A duration that does not parse throws FormatException, a SystemException,
                    // which the catch below logs before Seek returns false.
                    if(TimeSpan.Parse(TrackDuration).TotalSeconds == 0)
                    {
                        return false;
                    }
                    #endregion

                    PlayState state = this.GetPlayState();
                    if ((state == PlayState.Play))
                    {
                        string actions = "";
                        // With i starting at 1 the loop runs once: it reads the actions and, if
                        // neither value is present, sleeps 500 ms before the check below.
                        int i = 1;
                        while (i-- > 0)
                        {
                            actions = this.transportActions.Value;
                            if (actions.Contains("Seek") || actions.Contains("INIT_NONE_ACTIONS"))
                            {
                                break;
                            }

                            Thread.Sleep(500);
                        }

                        // The loop accepts any value containing INIT_NONE_ACTIONS, while this
                        // check needs an exact match.
                        if (actions.Contains("Seek") || actions.Equals("INIT_NONE_ACTIONS"))
                        {
                            PlayListItemPosition pos = this.GetCurrentTrackPosition(renderer);
                            if (position < pos.Duration)
                            {
                                // Hours, Minutes and Seconds drop days and fractions: 1 h 2 min
                                // 5.7 s becomes 01:02:05, and 25 h would be sent as 01:00:00.
                                string step = string.Format("{0:D2}:{1:D2}:{2:D2}", position.Hours, position.Minutes, position.Seconds);
                                transport.Seek((uint)transportInstanceId, "REL_TIME", step);
                                return true;
                            }

                        }
                        else
                        {
                            return false;
                        }

                    }
                }
                catch (SystemException ex)
                {
                    LogProvider.WriteEvent("Seek", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Records non-null devices, then creates fresh service objects and initializes the
        /// connection manager with the arguments as passed. isInit is set only when all of this
        /// succeeds; a SystemException releases the new COM objects and leaves isInit unchanged.
        /// The connection id is not touched here, and after Dispose nothing happens.
        /// </summary>
        public void Init(UPNPAVTOOLKITlib.IUPnPDevice renderer, UPNPAVTOOLKITlib.IUPnPDevice server)
        {
            try
            {
                if (!disposed)
                {
                    if (renderer != null)
                        currentRenderer = renderer; 
                    if (server != null)
                        currentServer = server; 


                    connectionManager = new AVConnectionManagerClass();
                    rendererClass = new RenderingControlClass();

                    AVTransportClass avTransport = new AVTransportClass();
                    transport = new TransportHelper(avTransport, LogProvider);

                    connectionManager.Init(renderer, server, avTransport, rendererClass);

                    isInit = true;
                }
            }
            catch (SystemException ex)
            {
                LogProvider.WriteEvent("Init", ex);

                if (transport != null && Marshal.IsComObject(transport.Transport))
                {
                    Marshal.ReleaseComObject(transport.Transport);
                }

                if (rendererClass != null && Marshal.IsComObject(rendererClass))
                {
                    Marshal.ReleaseComObject(rendererClass);
                }

                if (connectionManager != null && Marshal.IsComObject(connectionManager))
                {
                    Marshal.ReleaseComObject(connectionManager);
                }

                transport = null;
                rendererClass = null;
                connectionManager = null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Finalization is suppressed after the release, so the finalizer does not release the same
        /// objects a second time.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

       
        /// <summary>
        /// Releases the COM objects whether called from Dispose or the finalizer, then marks the
        /// object disposed and uninitialized, so Init does nothing afterwards and a second call
        /// does nothing.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (transport != null && Marshal.IsComObject(transport.Transport))
                {
                    Marshal.ReleaseComObject(transport.Transport);
                }

                if (rendererClass != null && Marshal.IsComObject(rendererClass))
                {
                    Marshal.ReleaseComObject(rendererClass);
                }

                if (connectionManager != null && Marshal.IsComObject(connectionManager))
                {
                    Marshal.ReleaseComObject(connectionManager);
                }

                transport = null;
                rendererClass = null;
                connectionManager = null;

                disposed = true;

                isInit = false;
            }
        }

        ~RendererControl()
        {
            Dispose(false);
        }

        #endregion

        #region IEventSink2 Members

        public void OnStateChangedLong(string pszStateVariableName, int nValue)
        {
            // Numeric values are converted with ToString and take the same path as string events.
            StateChanged(pszStateVariableName, nValue.ToString());
        }

        public void OnStateChangedLongWithChannel(string pszStateVariableName, string pszChannel, int nValue)
        {
            // The channel argument is ignored, so per-channel values are forwarded under the plain
            // variable name.
            StateChanged(pszStateVariableName, nValue.ToString());
        }

        public void OnStateChangedString(string pszStateVariableName, string pszValue)
        {
            StateChanged(pszStateVariableName, pszValue);
        }

        void transportState_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Forwards the sink's value to the event provider as TransportState whenever the sink
            // raises PropertyChanged.
            EventProvider.Update("TransportState", transportState.Value);
        }

        void transportActions_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            EventProvider.Update("CurrentTransportActions", transportActions.Value);
        }
        #endregion

        /// <summary>
        /// Variable names are compared ignoring case. TransportStatus, Mute and Volume go straight
        /// to the event provider, CurrentTransportActions goes through the moderated sink whose
        /// handler forwards it, and any other variable, TransportState included, is only logged;
        /// with no event provider everything is only logged.
        /// </summary>
        private void StateChanged(string message, string value)
        {
            LogProvider.WriteEvent("{0} - {1}", message, value);

            if (EventProvider != null)
            {
                if (message.Equals("TransportStatus", StringComparison.OrdinalIgnoreCase))
                {
                    EventProvider.Update("TransportStatus", value);
                }
                else if (message.Equals("CurrentTransportActions", StringComparison.OrdinalIgnoreCase))
                {
                    transportActions.SetValue(value);
                }
                else if (message.Equals("Mute", StringComparison.OrdinalIgnoreCase))
                {
                    EventProvider.Update("Mute", value);
                }
                else if (message.Equals("Volume", StringComparison.OrdinalIgnoreCase))
                {
                    EventProvider.Update("Volume", value);
                }
            }
        }
    }
}
