// Stand-in for the UPnP AV toolkit's AVTransport wrapper (UPNPAVTOOLKITlib.AVTransportClass):
// every action and state variable answers from the transport state the stand-in renderer keeps.
using System.Collections.Generic;
using StandIn;

namespace UPNPAVTOOLKITlib
{
    public class AVTransportClass : BoundRendererService
    {
        private readonly List<IUPnPEventSink> eventSinks = new List<IUPnPEventSink>();

        public AVTransportClass()
            : base("AVTransport")
        {
        }

        public void Advise(int InstanceID, IEventSink2 pSubscriber) { Bound.Advise(Bound.TransportSinks, pSubscriber); }
        public void Unadvise(int InstanceID, IEventSink2 pSubscriber) { Bound.Unadvise(Bound.TransportSinks, pSubscriber); }
        /// <summary>
        /// This stub only stores these subscribers and never calls them, whereas the real service
        /// delivers the renderer's event notifications to them.
        /// </summary>
        public void Advise(IUPnPEventSink pesSubscriber) { lock (eventSinks) eventSinks.Add(pesSubscriber); }
        public void Unadvise(IUPnPEventSink pesSubscriber) { lock (eventSinks) eventSinks.Remove(pesSubscriber); }

        public void SetAVTransportURI(uint InstanceID, string CurrentURI, string CurrentURIMetaData) { Bound.SetUri(CurrentURI, CurrentURIMetaData); }
        public void SetNextAVTransportURI(uint InstanceID, string NextURI, string NextURIMetaData) { Bound.SetNextUri(NextURI, NextURIMetaData); }
        public void Play(uint InstanceID, string Speed) { Bound.Play(Speed); }
        public void Pause(uint InstanceID) { Bound.Pause(); }
        public void Stop(uint InstanceID) { Bound.Stop(); }
        public void Seek(uint InstanceID, string Unit, string Target) { Bound.Seek(Unit, Target); }
        public void Next(uint InstanceID) { Bound.Seek("TRACK_NR", (Bound.CurrentTrack + 1).ToString()); }
        public void Previous(uint InstanceID) { Bound.Seek("TRACK_NR", ((int)Bound.CurrentTrack - 1).ToString()); }
        public void Record(uint InstanceID) { throw StandInNetwork.Error("Record is not implemented by this renderer."); }
        public void SetPlayMode(uint InstanceID, string NewPlayMode) { Bound.SetPlayMode(NewPlayMode); }
        public void SetRecordQualityMode(uint InstanceID, string NewRecordQualityMode) { throw StandInNetwork.Error("Recording is not implemented by this renderer."); }

        public void GetMediaInfo(uint InstanceID, ref uint pNrTracks, ref string pMediaDuration, ref string pCurrentURI, ref string pCurrentURIMetaData,
            ref string pNextURI, ref string pNextURIMetaData, ref string pPlayMedium, ref string pRecordMedium, ref string pWriteStatus)
        {
            StandInRenderer r = Bound;
            pNrTracks = r.NumberOfTracks;
            pMediaDuration = r.TrackDuration;
            pCurrentURI = r.Uri;
            pCurrentURIMetaData = r.Metadata;
            pNextURI = r.NextUri;
            pNextURIMetaData = r.NextMetadata;
            pPlayMedium = StandInRenderer.PlaybackStorageMedium;
            pRecordMedium = StandInRenderer.NotImplemented;
            pWriteStatus = StandInRenderer.NotImplemented;
        }

        public void GetPositionInfo(uint InstanceID, ref uint pTrack, ref string pTrackDuration, ref string pTrackMetaData, ref string pTrackURI,
            ref string pRelTime, ref string pAbsTime, ref int pRelCount, ref int pAbsCount)
        {
            StandInRenderer r = Bound;
            pTrack = r.CurrentTrack;
            pTrackDuration = r.TrackDuration;
            pTrackMetaData = r.Metadata;
            pTrackURI = r.Uri;
            pRelTime = r.RelativeTime;
            // This stub returns the relative time and count as the absolute ones and always
            // reports the status as OK, whereas the real wrapper passes on the values the renderer
            // reports.
            pAbsTime = r.RelativeTime;
            pRelCount = r.RelativeCount;
            pAbsCount = r.RelativeCount;
        }

        public void GetTransportInfo(uint InstanceID, ref string pCurrentTransportState, ref string pCurrentTransportStatus, ref string pCurrentSpeed)
        {
            pCurrentTransportState = Bound.State;
            pCurrentTransportStatus = "OK";
            pCurrentSpeed = Bound.Speed;
        }

        public void GetTransportSettings(uint InstanceID, ref string pPlayMode, ref string pRecQualityMode)
        {
            pPlayMode = Bound.PlayMode;
            pRecQualityMode = StandInRenderer.NotImplemented;
        }

        public void GetDeviceCapabilities(uint InstanceID, ref string pPlayMedia, ref string pRecMedia, ref string pRecQualityModes)
        {
            pPlayMedia = StandInRenderer.PlaybackStorageMedium;
            pRecMedia = StandInRenderer.NotImplemented;
            pRecQualityModes = StandInRenderer.NotImplemented;
        }

        public void GetCurrentTransportActions(uint InstanceID, ref string pActions) { pActions = Bound.Actions; }

        public string TransportState { get { return Bound.State; } }
        public string TransportStatus { get { return "OK"; } }
        public string TransportPlaySpeed { get { return Bound.Speed; } }
        public string CurrentTransportActions { get { return Bound.Actions; } }
        public string AVTransportURI { get { return Bound.Uri; } }
        public string AVTransportURIMetaData { get { return Bound.Metadata; } }
        public string NextAVTransportURI { get { return Bound.NextUri; } }
        public string NextAVTransportURIMetaData { get { return Bound.NextMetadata; } }
        public uint NumberOfTracks { get { return Bound.NumberOfTracks; } }
        public uint CurrentTrack { get { return Bound.CurrentTrack; } }
        public string CurrentTrackDuration { get { return Bound.TrackDuration; } }
        public string CurrentMediaDuration { get { return Bound.TrackDuration; } }
        public string CurrentTrackMetaData { get { return Bound.Metadata; } }
        public string CurrentTrackURI { get { return Bound.Uri; } }
        public string RelativeTimePosition { get { return Bound.RelativeTime; } }
        public string AbsoluteTimePosition { get { return Bound.RelativeTime; } }
        public int RelativeCounterPosition { get { return Bound.RelativeCount; } }
        public int AbsoluteCounterPosition { get { return Bound.RelativeCount; } }
        public string CurrentPlayMode { get { return Bound.PlayMode; } }
        public string CurrentRecordQualityMode { get { return StandInRenderer.NotImplemented; } }
        public string PlaybackStorageMedium { get { return StandInRenderer.PlaybackStorageMedium; } }
        public string PossiblePlaybackStorageMedia { get { return StandInRenderer.PlaybackStorageMedium; } }
        public string RecordStorageMedium { get { return StandInRenderer.NotImplemented; } }
        public string PossibleRecordStorageMedia { get { return StandInRenderer.NotImplemented; } }
        public string PossibleRecordQualityModes { get { return StandInRenderer.NotImplemented; } }
        public string RecordMediumWriteStatus { get { return StandInRenderer.NotImplemented; } }
        public string LastChange { get { return Bound.LastChange; } }
        public uint A_ARG_TYPE_InstanceID { get { return StandInRenderer.InstanceId; } }
        public string A_ARG_TYPE_SeekMode { get { return Bound.SeekMode; } }
        public string A_ARG_TYPE_SeekTarget { get { return Bound.SeekTarget; } }
    }
}
