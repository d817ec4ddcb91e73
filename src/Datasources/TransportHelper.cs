/*
 * Wraps an AVTransportClass from the UPnP AV toolkit and exposes the same AVTransport interfaces
 * by forwarding each member to it, writing a text trace of many calls to an ILog provider. Action
 * methods call the wrapped transport first and log afterwards, so the trace shows the values
 * returned through ref parameters, and a call that throws leaves no entry. Property getters that
 * log do so before reading, so their entry appears even if the read fails. Each trace line is
 * assembled by LogAction from several WriteEvent calls. The constructor also refreshes a static
 * logging flag shared by every instance.
 */
using System;
using UPNPAVTOOLKITlib;

namespace MediaController.Datasources
{
  /// <summary>
  /// Usable anywhere the toolkit's transport interfaces are expected; members that do not log are
  /// plain pass-throughs.
  /// </summary>
  public class TransportHelper : AVTransport, IUPnPService_AVTransport1, IAVTransportInit, IUPnPEventSource, IUPnPEventSource2
  {
    /// <summary>
    /// The wrapped transport that receives every forwarded call; it is assigned only in the
    /// constructor.
    /// </summary>
    private AVTransportClass _transport;

    /// <summary>
    /// Exposes the raw transport, so calls made through it skip the trace.
    /// </summary>
    public AVTransportClass Transport { get { return _transport; } }
    /// <summary>
    /// Static, so one value is shared by all instances; each new TransportHelper overwrites it from
    /// the current user settings.
    /// </summary>
    public static bool LoggingOn { get; set; }

    /// <summary>
    /// Receives the trace text; the constructor accepts it unchecked, so a null provider fails at
    /// the first logged call.
    /// </summary>
    private ILog _logProvider;

    /// <summary>
    /// Needs the global settings singleton to be available, because LoggingEnabled is read during
    /// construction.
    /// </summary>
    public TransportHelper(AVTransportClass transport, ILog logProvider)
    {
      _transport = transport;
      _logProvider = logProvider;
      LoggingOn = GenericSingleton<Global>.Current.UserSettings.LoggingEnabled;
    }

    #region IUPnPService_AVTransport1 Members

    /// <summary>
    /// Logs the instance id and subscriber before forwarding, so the entry is written even if
    /// subscribing fails.
    /// </summary>
    public void Advise(int InstanceID, IEventSink2 pSubscriber)
    {
      LogAction("Advise", InstanceID, pSubscriber);
      _transport.Advise(InstanceID, pSubscriber);
    }

    public void Unadvise(int InstanceID, IEventSink2 pSubscriber)
    {
      LogAction("Unadvise", InstanceID, pSubscriber);
      _transport.Unadvise(InstanceID, pSubscriber);
    }

    /// <summary>
    /// Overload without an instance id; only the action name goes into the trace.
    /// </summary>
    public void Advise(IUPnPEventSink pesSubscriber)
    {
      LogAction("Advise");
      _transport.Advise(pesSubscriber);
    }

    public void Unadvise(IUPnPEventSink pesSubscriber)
    {
      LogAction("Unadvise");
      _transport.Unadvise(pesSubscriber);
    }

    public string AVTransportURI
    {
      get
      {
        LogAction("AVTransportURI");
        return _transport.AVTransportURI;
      }

    }

    public string AVTransportURIMetaData
    {
      get
      {
        LogAction("AVTransportURIMetaData");
        return _transport.AVTransportURIMetaData;
      }

    }

    public uint A_ARG_TYPE_InstanceID
    {
      get
      {
        LogAction("A_ARG_TYPE_InstanceID");
        return _transport.A_ARG_TYPE_InstanceID;
      }

    }

    public string A_ARG_TYPE_SeekMode
    {
      get
      {
        LogAction("A_ARG_TYPE_SeekMode");
        return _transport.A_ARG_TYPE_SeekMode;
      }

    }

    public string A_ARG_TYPE_SeekTarget
    {
      get
      {
        LogAction("A_ARG_TYPE_SeekTarget");
        return _transport.A_ARG_TYPE_SeekTarget;
      }

    }

    /// <summary>
    /// This getter and the others with a one-line body forward without tracing.
    /// </summary>
    public int AbsoluteCounterPosition
    {
      get { return _transport.AbsoluteCounterPosition; }
    }

    public string AbsoluteTimePosition
    {
      get { return _transport.AbsoluteTimePosition; }
    }

    public string CurrentMediaDuration
    {
      get { return _transport.CurrentMediaDuration; }
    }

    public string CurrentPlayMode
    {
      get { return _transport.CurrentPlayMode; }
    }

    public string CurrentRecordQualityMode
    {
      get { return _transport.CurrentRecordQualityMode; }
    }

    public uint CurrentTrack
    {
      get { return _transport.CurrentTrack; }
    }

    public string CurrentTrackDuration
    {
      get { return _transport.CurrentTrackDuration; }
    }

    public string CurrentTrackMetaData
    {
      get { return _transport.CurrentTrackMetaData; }
    }

    public string CurrentTrackURI
    {
      get { return _transport.CurrentTrackURI; }
    }

    public string CurrentTransportActions
    {
      get { return _transport.CurrentTransportActions; }
    }

    /// <summary>
    /// Logs after the call so the trace holds the actions string the device returned.
    /// </summary>
    public void GetCurrentTransportActions(uint InstanceID, ref string pActions)
    {
      _transport.GetCurrentTransportActions(InstanceID, ref pActions);
      LogAction("GetCurrentTransportActions", InstanceID, pActions);
    }

    /// <summary>
    /// Its trace entry lists the three capability strings but not the instance id.
    /// </summary>
    public void GetDeviceCapabilities(uint InstanceID, ref string pPlayMedia, ref string pRecMedia, ref string pRecQualityModes)
    {
      _transport.GetDeviceCapabilities(InstanceID, ref pPlayMedia, ref pRecMedia, ref pRecQualityModes);
      LogAction("GetDeviceCapabilities", pPlayMedia, pRecMedia, pRecQualityModes);
    }

    /// <summary>
    /// Traces the instance id and all nine returned values after the call, e.g. a two-track medium
    /// logs 2 as the second argument.
    /// </summary>
    public void GetMediaInfo(uint InstanceID, ref uint pNrTracks, ref string pMediaDuration, ref string pCurrentURI, ref string pCurrentURIMetaData, ref string pNextURI, ref string pNextURIMetaData, ref string pPlayMedium, ref string pRecordMedium, ref string pWriteStatus)
    {
      _transport.GetMediaInfo(InstanceID, ref pNrTracks, ref pMediaDuration, ref pCurrentURI, ref pCurrentURIMetaData, ref pNextURI, ref pNextURIMetaData, ref pPlayMedium, ref pRecordMedium, ref pWriteStatus);
      LogAction("GetMediaInfo", InstanceID, pNrTracks, pMediaDuration, pCurrentURI, pCurrentURIMetaData, pNextURI, pNextURIMetaData, pPlayMedium, pRecordMedium, pWriteStatus);
    }

    /// <summary>
    /// Neither this nor GetTransportInfo writes a trace entry; both only forward.
    /// </summary>
    public void GetPositionInfo(uint InstanceID, ref uint pTrack, ref string pTrackDuration, ref string pTrackMetaData, ref string pTrackURI, ref string pRelTime, ref string pAbsTime, ref int pRelCount, ref int pAbsCount)
    {
      _transport.GetPositionInfo(InstanceID, ref pTrack, ref pTrackDuration, ref pTrackMetaData, ref pTrackURI, ref pRelTime, ref pAbsTime, ref pRelCount, ref pAbsCount);
    }

    public void GetTransportInfo(uint InstanceID, ref string pCurrentTransportState, ref string pCurrentTransportStatus, ref string pCurrentSpeed)
    {
      _transport.GetTransportInfo(InstanceID, ref pCurrentTransportState, ref pCurrentTransportStatus, ref pCurrentSpeed);
    }

    public void GetTransportSettings(uint InstanceID, ref string pPlayMode, ref string pRecQualityMode)
    {
      _transport.GetTransportSettings(InstanceID, ref pPlayMode, ref pRecQualityMode);
      LogAction("GetTransportSettings", InstanceID, pPlayMode, pRecQualityMode);
    }

    public string LastChange
    {
      get
      {
        LogAction("LastChange");
        return _transport.LastChange;
      }
    }

    public void Next(uint InstanceID)
    {
      _transport.Next(InstanceID);
      LogAction("Next", InstanceID);
    }

    public string NextAVTransportURI
    {
      get
      {
        LogAction("NextAVTransportURI");
        return _transport.NextAVTransportURI;
      }

    }

    public string NextAVTransportURIMetaData
    {
      get
      {
        LogAction("NextAVTransportURIMetaData");
        return _transport.NextAVTransportURIMetaData;
      }
    }

    public uint NumberOfTracks
    {
      get
      {
        LogAction("NumberOfTracks");
        return _transport.NumberOfTracks;
      }
    }

    public void Pause(uint InstanceID)
    {
      _transport.Pause(InstanceID);
      LogAction("Pause", InstanceID);
    }

    /// <summary>
    /// Speed is passed through as given; the trace shows the id and speed only after a successful
    /// call.
    /// </summary>
    public void Play(uint InstanceID, string Speed)
    {
      _transport.Play(InstanceID, Speed);
      LogAction("Play", InstanceID, Speed);
    }

    public string PlaybackStorageMedium
    {
      get { return _transport.PlaybackStorageMedium; }
    }

    public string PossiblePlaybackStorageMedia
    {
      get { return _transport.PossiblePlaybackStorageMedia; }
    }

    public string PossibleRecordQualityModes
    {
      get { return _transport.PossibleRecordQualityModes; }
    }

    public string PossibleRecordStorageMedia
    {
      get { return _transport.PossibleRecordStorageMedia; }
    }

    public void Previous(uint InstanceID)
    {
      _transport.Previous(InstanceID);
      LogAction("Previous", InstanceID);
    }

    /// <summary>
    /// Record, SetNextAVTransportURI and SetRecordQualityMode forward without logging.
    /// </summary>
    public void Record(uint InstanceID)
    {
      _transport.Record(InstanceID);
    }

    public string RecordMediumWriteStatus
    {
      get { return _transport.RecordMediumWriteStatus; }
    }

    public string RecordStorageMedium
    {
      get { return _transport.RecordStorageMedium; }
    }

    public int RelativeCounterPosition
    {
      get { return _transport.RelativeCounterPosition; }
    }

    public string RelativeTimePosition
    {
      get { return _transport.RelativeTimePosition; }
    }

    /// <summary>
    /// Unit and Target are forwarded unchanged as strings; no conversion happens here.
    /// </summary>
    public void Seek(uint InstanceID, string Unit, string Target)
    {
      _transport.Seek(InstanceID, Unit, Target);
      LogAction("Seek", InstanceID, Unit, Target);
    }

    public void SetAVTransportURI(uint InstanceID, string CurrentURI, string CurrentURIMetaData)
    {
      _transport.SetAVTransportURI(InstanceID, CurrentURI, CurrentURIMetaData);
      LogAction("SetAVTransportURI", InstanceID, CurrentURI, CurrentURIMetaData);
    }

    public void SetNextAVTransportURI(uint InstanceID, string NextURI, string NextURIMetaData)
    {
      _transport.SetNextAVTransportURI(InstanceID, NextURI, NextURIMetaData);
    }

    public void SetPlayMode(uint InstanceID, string NewPlayMode)
    {
      _transport.SetPlayMode(InstanceID, NewPlayMode);
      LogAction("SetPlayMode", InstanceID, NewPlayMode);
    }

    public void SetRecordQualityMode(uint InstanceID, string NewRecordQualityMode)
    {
      _transport.SetRecordQualityMode(InstanceID, NewRecordQualityMode);
    }

    public void Stop(uint InstanceID)
    {
      _transport.Stop(InstanceID);
      LogAction("Stop", InstanceID);
    }

    public string TransportPlaySpeed
    {
      get { return _transport.TransportPlaySpeed; }
    }

    public string TransportState
    {
      get
      {
        LogAction("TransportState");
        return _transport.TransportState;
      }
    }

    public string TransportStatus
    {
      get
      {
        LogAction("TransportStatus");
        return _transport.TransportStatus;
      }
    }

    #endregion

    /// <summary>
    /// Emits one trace line in pieces: the timestamp with milliseconds, a tab, the action name and
    /// an opening parenthesis, then each argument followed by a comma and a space, then a closing
    /// parenthesis and a newline. For example, Stop with instance 0 produces a line ending in
    /// Stop(0, ), and a call with no arguments gives TransportState().
    /// </summary>
    private void LogAction(string action, params object[] args)
    {
      // DateTime.Now is local time, read once per line.
      _logProvider.WriteEvent("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}(", DateTime.Now, action);
      foreach (var arg in args)
      {
        _logProvider.WriteEvent("{0}, ", arg);
      }
      _logProvider.WriteEvent(")\n");
    }
  }
}
