/*
 * Case is a message that groups signals into one case and carries it as bytes. The Data getter
 * writes a version, the case ID, the name and the type, then a bit mask naming which optional
 * parts follow. After the mask come each signal's own Data with a length prefix, then the optional
 * fields in the mask's bit order. The Data setter reads the same layout back, rebuilding the
 * signals as new Signal objects and resolving the open, close and main signals by their index in
 * the signal list. Postponed and NeedsToResume share one backing field that empties itself once
 * its time has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace rallavio.aip
{
    public class Case: Message
    {
        /// <summary>
        /// Format version written first by Data. The setter rejects data with a higher number by
        /// throwing VersionException, so data of a lower or equal version is read with this layout.
        /// </summary>
        private const int _ncVersion = 1;

        #region constructors
        /// <summary>
        /// Init a new instance of <see cref="Case"/> class.
        /// </summary>
        public Case()
        {
            // A new case starts as the alarm type; the Data setter overwrites it.
            Type = CaseType.Alarm;
        }
        /// <summary>
        /// Init a new instance of <see cref="Case"/> class with giuen identifier.
        /// </summary>
        public Case(MessageID id_)
            : base(id_)
        {
            Type= CaseType.Alarm;
        }
        /// <summary>
        /// Appends the signal and stamps it with a Case_ID parameter holding the CaseID value at
        /// the time of this call, so CaseID should be set first. A later change to CaseID is not
        /// carried into signals already added.
        /// </summary>
        public void add(Signal signal_)
        {
            Signals.Add(signal_);
            signal_.Parameters[ParameterType.Case_ID] = new ParameterLong()
            {
                Type =ParameterType.Case_ID,
                Value = CaseID
            };
        }
        #endregion constructors

        #region properties

        public long CaseID {get; set;}
        public int? ObjectID { get; set; }
        public int? ObjectAreaID { get; set; }

        /// <summary>
        /// The setter is private; the value comes from the Data setter or from MainSignal, which
        /// takes it from the main signal's PCN_Name parameter.
        /// </summary>
        public string Name { get; private set; }

        public CaseType Type { get; set; }

        public DeviceActivity DeviceActivity { get; set; }

        List<Signal> _lstSignals;
        public List<Signal> Signals
        {
            // Created on first read, so Signals is never null and callers add to this list
            // directly.
            get { return _lstSignals ?? (_lstSignals = new List<Signal>()); }
        }
        Signal _sigOpen;
        public Signal OpenSignal
        {
            get{ return _sigOpen;}
            set{
                // Setting an open signal also makes it the main signal when none is set yet;
                // setting it to null leaves MainSignal unchanged.
                if(!ReferenceEquals(_sigOpen, value))
                {
                    _sigOpen = value;
                    if(_sigOpen != null && MainSignal == null)MainSignal = _sigOpen;
                }
            }
        }
        Signal _sigMain;
        public Signal MainSignal
        {
            get => _sigMain;
            set
            {
                if(!ReferenceEquals(_sigMain, value))
                {
                    _sigMain = value;
                    // Name follows the main signal, and setting MainSignal to null keeps the old
                    // Name. In the Data setter this replaces the Name just read whenever the
                    // main-signal bit is set, because the rebuilt signals are new objects.
                    if(_sigMain != null)Name = _sigMain.Parameters.getString(ParameterType.PCN_Name);
                }
            }
        }
        public Signal CloseSignal { get; set; }
        DateTime? _dtPostponed;
        public DateTime? Postponed
        {
            get {
                // Once the postponed time has passed, the getter drops it, so later reads return
                // null and NeedsToResume turns false.
                if(NeedsToResume) _dtPostponed = null;
                return _dtPostponed;
            }
            set
            {
                // A time already in the past is stored as null, so only future postponements are
                // kept.
                _dtPostponed = value.HasValue && value.Value < DateTime.UtcNow ? (DateTime?)null : value;
            }
        }
        public int? Priority { get; set; }
        public DateTime? Stopped { get; set; }
        public Boolean IsClosed { get; set; }
        public Boolean IsUpdate {get; set; }
        /// <summary>
        /// Time of the first signal in the list; First throws InvalidOperationException when
        /// Signals is empty.
        /// </summary>
        public DateTime TimeOpened {get=>Signals.First().TimeReceived;}
        public long? FilterID{get;set;}
        #endregion properties
        public Boolean NeedsToResume
        {
           // True only while a past postponed time is still stored, that is, before Postponed is
           // read again.
           get => _dtPostponed.HasValue && _dtPostponed.Value < DateTime.UtcNow;
        }
        #region Message
        /// <summary>
        /// Represents raw data.
        /// </summary>
        public override byte[] Data
        {
            get
            {
                using(var ms = new MemoryStream())
                {
                    using(var bw = new BinaryWriter(ms))
                    {
                        rallavio.stream.writePacked(ms, _ncVersion);
                        rallavio.stream.writePacked(ms, (UInt64)CaseID);
                        rallavio.stream.write(ms, Name ?? "");
                        rallavio.stream.writePacked(ms, (UInt64)Type);

                        // Postponed runs out with time: read once, so the mask and the value agree.
                        var postponed = Postponed;
                        // Bits 0x0001 (IsUpdate) and 0x0020 (IsClosed) are carried by the mask
                        // alone. Each other bit marks one field written below, in the same order
                        // the setter reads them. Example: IsUpdate, two signals and an ObjectID
                        // give 0x0001 | 0x0002 | 0x0010 = 0x13.
                        var mask = (UInt64)((IsUpdate ? 1 : 0x00) |
                            (Signals.Any() ? 0x0002 : 0x00) |
                            (OpenSignal != null ? 0x0004 : 0x00) |
                            (CloseSignal != null ? 0x0008 : 0x00) |
                            (ObjectID.HasValue ? 0x0010 : 0x00) |
                            (IsClosed ? 0x0020 : 0x00) |
                            (postponed.HasValue ? 0x0040 : 0x00) |
                            (Stopped.HasValue ? 0x0080 : 0x00) |
                            (Priority.HasValue ? 0x0100 : 0x00) |
                            (MainSignal != null ? 0x0200 : 0x00) |
                            ((DeviceActivity != DeviceActivity.Active) ? 0x0400 : 0x00) |
                            (ObjectAreaID.HasValue ? 0x0800 : 0x00) |
                            (FilterID.HasValue ? 0x1000 : 0x00));
                        rallavio.stream.writePacked(ms, mask);

                        // Snapshot of the list. The open, close and main signals are written as
                        // their index in this array, so they are expected to be members of
                        // Signals.
                        var _signals = Signals.ToArray();
                        if(_signals.Length > 0)
                        {
                            // The count, then each signal nested as its own Data bytes with a
                            // length prefix, so the reader can cut them apart.
                            rallavio.stream.writePacked(ms, (UInt64)_signals.Length);
                            foreach(var signal in _signals)
                            {
                                var _data = signal.Data;
                                rallavio.stream.writePacked(ms, (UInt64)_data.Length);
                                bw.Write(_data);
                            }
                        }
                        if(OpenSignal != null) rallavio.stream.writePacked(ms, (UInt64)Array.IndexOf(_signals, OpenSignal));
                        if(CloseSignal != null) rallavio.stream.writePacked(ms, (UInt64)Array.IndexOf(_signals, CloseSignal));
                        if(ObjectID.HasValue) rallavio.stream.writePacked(ms, (UInt64)ObjectID.Value);
                        if(postponed.HasValue) rallavio.stream.write(ms, postponed.Value);
                        if(Stopped.HasValue) rallavio.stream.write(ms, Stopped.Value);
                        // Priority is widened to Int64 for writing, and the setter narrows it back
                        // to int.
                        if(Priority.HasValue) rallavio.stream.write(ms, (Int64)Priority.Value);
                        if(MainSignal != null) rallavio.stream.writePacked(ms, (UInt64)Array.IndexOf(_signals, MainSignal));
                        // Active is the default and takes no bytes; any other activity is written
                        // as its numeric value.
                        if(DeviceActivity != DeviceActivity.Active) rallavio.stream.writePacked(ms, (UInt64)DeviceActivity);
                        if(ObjectAreaID.HasValue) rallavio.stream.writePacked(ms, (UInt64)ObjectAreaID.Value);
                        if(FilterID.HasValue) rallavio.stream.writePacked(ms, (UInt64)FilterID.Value);
                    }
                    return ms.ToArray();
                }
            }
            set
            {
                using(var ms = new MemoryStream(value))
                {
                    using(var br = new BinaryReader(ms))
                    {
                        // The version is checked before anything else is read.
                        var nver = (int)rallavio.stream.readPacked(ms);
                        if (nver > _ncVersion) throw new VersionException(nver, _ncVersion);
                        CaseID = (Int64)rallavio.stream.readPacked(ms);
                        Name = rallavio.stream.readString(ms);
                        Type = (CaseType)(Int32)rallavio.stream.readPacked(ms);

                        var mask = rallavio.stream.readPacked(ms);
                        IsUpdate = (mask & 0x0001ul) != 0;
                        // Cleared before reading, so the signal indices below refer only to the
                        // signals in this data.
                        Signals.Clear();
                        if((mask & 0x0002ul) != 0)
                        {
                            var count = (UInt64)rallavio.stream.readPacked(ms);
                            // A signal count larger than the bytes left is rejected before the
                            // loop starts.
                            if (count > (UInt64)(ms.Length - ms.Position)) throw new InvalidDataException();
                            for(var i = 0; i < (int)count; ++i)
                            {
                                var size = (UInt64)rallavio.stream.readPacked(ms);
                                // A size beyond the remaining bytes is rejected before the buffer
                                // is allocated.
                                if (size > (UInt64)(ms.Length - ms.Position)) throw new InvalidDataException();
                                var data = new byte[(int)size];
                                br.Read(data, 0, (int)size);
                                // Each rebuilt signal gets a fresh random identifier; only its
                                // Data travels inside the case.
                                var signal = new Signal((MessageID)Guid.NewGuid()) { Data = data };
                                Signals.Add(signal);
                            }
                        }
                        // The order matters: Signals must be filled before these indices are
                        // resolved through signalAt. OpenSignal may also set MainSignal here, but
                        // the explicit MainSignal assignment below decides its final value.
                        OpenSignal = (mask & 0x0004ul) != 0 ? signalAt((UInt64)rallavio.stream.readPacked(ms)) : null;
                        CloseSignal = (mask & 0x0008ul) != 0 ? signalAt((UInt64)rallavio.stream.readPacked(ms)) : null;
                        ObjectID = (mask & 0x0010ul) != 0 ? (int)rallavio.stream.readPacked(ms) : (int?)null;
                        IsClosed = ((mask & 0x0020ul) != 0);
                        // Goes through the Postponed setter, so a postponed time that has already
                        // passed on arrival becomes null.
                        Postponed = (mask & 0x0040ul) != 0 ? rallavio.stream.readDateTime(ms) : (DateTime?)null;
                        Stopped = (mask & 0x0080ul) != 0 ? rallavio.stream.readDateTime(ms) : (DateTime?)null;
                        Priority = (mask & 0x0100ul) != 0 ? (int)rallavio.stream.readInt64(ms) : (int?)null;
                        MainSignal = (mask & 0x0200ul) != 0 ? signalAt((UInt64)rallavio.stream.readPacked(ms)) : null;
                        // When bit 0x0400 is absent, the activity falls back to the default
                        // Active.
                        DeviceActivity = (mask & 0x0400ul) != 0 ? (DeviceActivity)rallavio.stream.readPacked(ms) : DeviceActivity.Active;
                        ObjectAreaID = (mask & 0x0800ul) != 0 ? (int)rallavio.stream.readPacked(ms) : (int?)null;
                        FilterID = (mask & 0x1000ul) != 0 ? (long)rallavio.stream.readPacked(ms) : (Int64?)null;
                    }
                }
            }
        }
        #endregion Message
        private Signal signalAt(UInt64 index_)
        {
            // An index outside the signal list is treated as corrupt data and throws
            // InvalidDataException.
            if (index_ >= (UInt64)Signals.Count) throw new InvalidDataException();
            return Signals[(int)index_];
        }
    }
}
