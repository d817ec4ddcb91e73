// Stand-in media renderer of the stand-in network: keeps a real transport state (URI, metadata,
// a position clock that runs while PLAYING and stops the track at its duration), volume and mute,
// and tells advised event sinks when they change. It plays nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using UPNPAVTOOLKITlib;

namespace StandIn
{
    internal class StandInRenderer : StandInDevice
    {
        public const int InstanceId = 0;
        public const string NotImplemented = "NOT_IMPLEMENTED";
        public const string PlaybackStorageMedium = "NETWORK";

        private static readonly string[] Formats =
        {
            "audio/mpeg", "audio/wav", "audio/x-wav", "audio/L16", "audio/mp4", "audio/x-ms-wma", "audio/flac",
            "image/jpeg", "image/png", "image/gif", "image/bmp",
            "video/mp4", "video/mpeg", "video/x-msvideo", "video/x-ms-wmv", "video/x-matroska",
        };

        private static readonly string[] PlayModes = { "NORMAL", "REPEAT_ONE", "REPEAT_ALL", "SHUFFLE" };

        public readonly List<IEventSink2> TransportSinks = new List<IEventSink2>();
        public readonly List<IEventSink2> RenderingSinks = new List<IEventSink2>();

        private readonly object sync = new object();
        private string state = "NO_MEDIA_PRESENT";
        private string uri = "", metadata = "", nextUri = "", nextMetadata = "";
        private string playMode = "NORMAL", seekMode = "REL_TIME", seekTarget = "";
        private TimeSpan duration, position;
        private DateTime playingSince;
        private ushort volume = 50;
        private bool mute;
        private int connections;
        private int endOfTrackGeneration;
        private Timer endOfTrack;
        private string toldState, toldActions;

        public StandInRenderer()
            : base("urn:schemas-upnp-org:device:MediaRenderer:1", "renderer", "Stand-in Media Renderer",
                   "urn:schemas-upnp-org:service:AVTransport:1",
                   "urn:schemas-upnp-org:service:RenderingControl:1",
                   "urn:schemas-upnp-org:service:ConnectionManager:1")
        {
        }

        public string SinkProtocolInfo
        {
            get { return string.Join(",", Formats.Select(f => "http-get:*:" + f + ":*")); }
        }

        public string State { get { lock (sync) return state; } }
        public string Uri { get { lock (sync) return uri; } }
        public string Metadata { get { lock (sync) return metadata; } }
        public string NextUri { get { lock (sync) return nextUri; } }
        public string NextMetadata { get { lock (sync) return nextMetadata; } }
        public string PlayMode { get { lock (sync) return playMode; } }
        public string SeekMode { get { lock (sync) return seekMode; } }
        public string SeekTarget { get { lock (sync) return seekTarget; } }
        public string Speed { get { return "1"; } }
        public uint NumberOfTracks { get { return Uri.Length > 0 ? 1u : 0u; } }
        public uint CurrentTrack { get { return NumberOfTracks; } }
        public string TrackDuration { get { lock (sync) return Format(duration); } }
        public string RelativeTime { get { lock (sync) return Format(Position()); } }
        public int RelativeCount { get { lock (sync) return (int)Position().TotalSeconds; } }
        public string Actions { get { lock (sync) return ActionsOf(state); } }

        public string LastChange
        {
            get
            {
                XNamespace ns = "urn:schemas-upnp-org:metadata-1-0/AVT/";
                lock (sync)
                {
                    return new XElement(ns + "Event", new XElement(ns + "InstanceID", new XAttribute("val", InstanceId),
                        new XElement(ns + "TransportState", new XAttribute("val", state)),
                        new XElement(ns + "CurrentTransportActions", new XAttribute("val", ActionsOf(state))),
                        new XElement(ns + "AVTransportURI", new XAttribute("val", uri)))).ToString(SaveOptions.DisableFormatting);
                }
            }
        }

        public int PrepareForConnection(string protocolInfo, string direction)
        {
            string[] fields = (protocolInfo ?? "").Split(':');
            if (direction != "Input" || fields.Length != 4 || !Formats.Contains(fields[2]))
            {
                throw StandInNetwork.Error(701, "Incompatible protocol info: " + protocolInfo);
            }
            return Interlocked.Increment(ref connections);
        }

        public void Advise(List<IEventSink2> sinks, IEventSink2 sink)
        {
            lock (sync)
            {
                sinks.Add(sink);
            }
        }

        public void Unadvise(List<IEventSink2> sinks, IEventSink2 sink)
        {
            lock (sync)
            {
                sinks.Remove(sink);
            }
        }

        /// <summary>
        /// Loads a track: the duration comes from the res of the metadata that names the URI (or
        /// its first res), and the transport stops at its start.
        /// </summary>
        public void SetUri(string currentUri, string currentMetadata)
        {
            if (string.IsNullOrEmpty(currentUri))
            {
                throw StandInNetwork.Error(714, "No URI");
            }
            lock (sync)
            {
                uri = currentUri;
                metadata = currentMetadata ?? "";
                duration = DurationOf(uri, metadata);
                position = TimeSpan.Zero;
                state = "STOPPED";
                ArmEndOfTrack();
            }
            Tell();
        }

        public void SetNextUri(string next, string nextMeta)
        {
            lock (sync)
            {
                nextUri = next ?? "";
                nextMetadata = nextMeta ?? "";
            }
        }

        public void Play(string speed)
        {
            lock (sync)
            {
                RequireMedia();
                if (speed != "1")
                {
                    throw StandInNetwork.Error(717, "Play speed not supported: " + speed);
                }
                if (state != "PLAYING")
                {
                    playingSince = DateTime.UtcNow;
                    state = "PLAYING";
                }
                ArmEndOfTrack();
            }
            Tell();
        }

        public void Pause()
        {
            lock (sync)
            {
                if (state != "PLAYING")
                {
                    throw StandInNetwork.Error(701, "Transition not available in " + state);
                }
                position = Position();
                state = "PAUSED_PLAYBACK";
                ArmEndOfTrack();
            }
            Tell();
        }

        public void Stop()
        {
            lock (sync)
            {
                RequireMedia();
                position = TimeSpan.Zero;
                state = "STOPPED";
                ArmEndOfTrack();
            }
            Tell();
        }

        /// <summary>
        /// REL_TIME and ABS_TIME move the clock within the track; TRACK_NR takes the one track.
        /// </summary>
        public void Seek(string unit, string target)
        {
            lock (sync)
            {
                RequireMedia();
                TimeSpan to;
                if (unit == "TRACK_NR")
                {
                    if (target != "1")
                    {
                        throw StandInNetwork.Error(711, "Illegal seek target " + target);
                    }
                    to = TimeSpan.Zero;
                }
                else if (unit == "REL_TIME" || unit == "ABS_TIME")
                {
                    if (!TimeSpan.TryParse(target, out to) || to < TimeSpan.Zero || (duration > TimeSpan.Zero && to > duration))
                    {
                        throw StandInNetwork.Error(711, "Illegal seek target " + target);
                    }
                }
                else
                {
                    throw StandInNetwork.Error(710, "Seek mode not supported: " + unit);
                }
                seekMode = unit;
                seekTarget = target;
                position = to;
                playingSince = DateTime.UtcNow;
                ArmEndOfTrack();
            }
            Tell();
        }

        public void SetPlayMode(string mode)
        {
            if (!PlayModes.Contains(mode))
            {
                throw StandInNetwork.Error(712, "Play mode not supported: " + mode);
            }
            lock (sync)
            {
                playMode = mode;
            }
        }

        public void SetVolume(string channel, ushort desired)
        {
            RequireMaster(channel);
            if (desired > 100)
            {
                throw StandInNetwork.Error(402, "Volume out of range: " + desired);
            }
            bool changed;
            lock (sync)
            {
                changed = volume != desired;
                volume = desired;
            }
            if (changed)
            {
                TellRendering("Volume", desired);
            }
        }

        public ushort GetVolume(string channel)
        {
            RequireMaster(channel);
            lock (sync)
            {
                return volume;
            }
        }

        public void SetMute(string channel, bool desired)
        {
            RequireMaster(channel);
            bool changed;
            lock (sync)
            {
                changed = mute != desired;
                mute = desired;
            }
            if (changed)
            {
                TellRendering("Mute", desired ? 1 : 0);
            }
        }

        public bool GetMute(string channel)
        {
            RequireMaster(channel);
            lock (sync)
            {
                return mute;
            }
        }

        private static void RequireMaster(string channel)
        {
            if (channel != "Master")
            {
                throw StandInNetwork.Error(402, "Unknown channel " + channel);
            }
        }

        private void RequireMedia()
        {
            if (uri.Length == 0)
            {
                throw StandInNetwork.Error(701, "No media present");
            }
        }

        private TimeSpan Position()
        {
            if (state != "PLAYING")
            {
                return position;
            }
            TimeSpan now = position + (DateTime.UtcNow - playingSince);
            return duration > TimeSpan.Zero && now > duration ? duration : now;
        }

        private static string ActionsOf(string transportState)
        {
            switch (transportState)
            {
                case "PLAYING": return "Pause,Stop,Seek";
                case "PAUSED_PLAYBACK": return "Play,Stop,Seek";
                case "STOPPED": return "Play,Seek";
                default: return "";
            }
        }

        /// <summary>
        /// While a track with a known duration plays, a timer stops it when the clock reaches its
        /// end; any change of state re-arms or drops that timer.
        /// </summary>
        private void ArmEndOfTrack()
        {
            int generation = ++endOfTrackGeneration;
            if (endOfTrack != null)
            {
                endOfTrack.Dispose();
                endOfTrack = null;
            }
            if (state == "PLAYING" && duration > TimeSpan.Zero)
            {
                TimeSpan left = duration - Position();
                endOfTrack = new Timer(EndOfTrack, generation, left > TimeSpan.Zero ? left : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        private void EndOfTrack(object generation)
        {
            lock (sync)
            {
                if ((int)generation != endOfTrackGeneration || state != "PLAYING")
                {
                    return;
                }
                // At the end of a track the transport only stops and goes back to zero. It neither
                // moves on to the URI given to SetNextUri nor acts on the play mode. A UPnP
                // renderer goes on to its NextAVTransportURI when the current track ends.
                position = TimeSpan.Zero;
                state = "STOPPED";
            }
            Tell();
        }

        /// <summary>
        /// Tells the AVTransport sinks the transport state and actions that changed since last told.
        /// </summary>
        private void Tell()
        {
            string newState, newActions;
            IEventSink2[] sinks;
            bool stateChanged, actionsChanged;
            lock (sync)
            {
                newState = state;
                newActions = ActionsOf(state);
                stateChanged = newState != toldState;
                actionsChanged = newActions != toldActions;
                toldState = newState;
                toldActions = newActions;
                sinks = TransportSinks.ToArray();
            }
            foreach (IEventSink2 sink in sinks)
            {
                if (stateChanged)
                {
                    sink.OnStateChangedString("TransportState", newState);
                }
                if (actionsChanged)
                {
                    sink.OnStateChangedString("CurrentTransportActions", newActions);
                }
            }
        }

        private void TellRendering(string variable, int value)
        {
            IEventSink2[] sinks;
            lock (sync)
            {
                sinks = RenderingSinks.ToArray();
            }
            foreach (IEventSink2 sink in sinks)
            {
                sink.OnStateChangedLongWithChannel(variable, "Master", value);
            }
        }

        private static TimeSpan DurationOf(string trackUri, string trackMetadata)
        {
            try
            {
                var objects = new UPnPObjectCollectionClass();
                objects.Init(trackMetadata);
                foreach (IUPnPObject obj in objects)
                {
                    int index = 0;
                    for (int i = 0; obj.GetPropertyString("res", i).Length > 0; i++)
                    {
                        if (obj.GetPropertyString("res", i) == trackUri)
                        {
                            index = i;
                        }
                    }
                    TimeSpan found;
                    return TimeSpan.TryParse(obj.GetPropertyString("res@duration", index), out found) ? found : TimeSpan.Zero;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            return TimeSpan.Zero;
        }

        public static string Format(TimeSpan time)
        {
            return string.Format("{0}:{1:D2}:{2:D2}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }
    }
}
