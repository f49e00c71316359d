/*
 * Represents a signal message and turns it into bytes and back through its Data property. The
 * getter writes a version, SignalID, Type and TimeReceived, then a bit mask telling which optional
 * fields follow, then those fields, and last a count-prefixed map of parameters, each written by
 * its own Parameter.write. The setter reads the same sequence in the same order, so both must
 * change together. Parameters live in a dictionary keyed by type that is created on first use, and
 * Source is kept there as a Signal_Source entry rather than as a field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace rallavio.aip
{
    public class Signal : Message
    {
        /// <summary>
        /// Created lazily by the Parameters getter and stays null until then.
        /// </summary>
        private Dictionary<ParameterType, Parameter> _dicParameters = null;

        /// <summary>
        /// Written as the first packed value; the Data setter rejects data whose version is higher
        /// than this.
        /// </summary>
        private const int _ncVersion = 1;

        public long SignalID
        {
            get; set;
        }

        public SignalType Type
        {
            get; set;
        }

        public int? ObjectID
        {
            get; set;
        }

        public int? DeviceID
        {
            get; set;
        }

        public int? PartitionNo
        {
            get; set;
        }

        public int? ZoneNo
        {
            get; set;
        }

        public long? FilterID
        {
            get; set;
        }

        public bool IsFilteredByTTL
        {
            get; set;
        }

        public DateTime TimeReceived
        {
            get; set;
        }

        public DateTime? DelayedUntil
        {
            get; set;
        }

        public TimeSpan TTL
        {
            get;
            // A zero or negative TTL is not serialized and comes back as zero after a round trip.
            set;
        } = new TimeSpan(0);

        public SignalStatus DpuStatus
        {
            get;
            set;
        } = null;

        public bool IsGenerated
        {
            get; set;
        }

        public DataSource? Source
        {
            get
            {
                int? nRet = ParameterEx.getInteger(Parameters,
                    ParameterType.Signal_Source);

                // Null when ParameterEx.getInteger finds no value; otherwise the stored integer is
                // cast to DataSource.
                return !nRet.HasValue ? null : new DataSource?((DataSource)nRet.Value);
            }
            set
            {
                // Removing or adding this entry can change Parameters.Any() and with it bit 16 of
                // the serialized mask.
                if (value == null)
                    Parameters.Remove(ParameterType.Signal_Source);
                else
                {
                    // createInstance must return a ParameterInteger for this type, or the next
                    // line throws on null; setParameter then replaces any earlier Source entry.
                    ParameterInteger prmSign = Parameter.createInstance(ParameterType.Signal_Source) as ParameterInteger;
                    prmSign.Value = (int)value;
                    setParameter(prmSign);
                }
            }
        }

        public IDictionary<ParameterType, Parameter> Parameters
        {
            get { return _dicParameters ?? (_dicParameters = new Dictionary<ParameterType, Parameter>()); }
        }

        public int? PCNEventID
        {
            get
            {
                // Yields null whenever the lookup does not produce a ParameterUnsigned, with
                // default(Parameter) as the fallback for a missing key.
                return (ext.tryGetValue(Parameters,
                    ParameterType.PCN_Event_ID, 
                    default(Parameter)) as ParameterUnsigned)?.Value;
            }
        }

        /// <summary>
        /// When set, the Data getter writes each field and the final bytes to the debug output.
        /// </summary>
        public bool DumpSerialization
        {
            get; set;
        }
            
        public void setParameter(Parameter parameter_)
        {
            // Keyed by the parameter's own Type, so a second parameter of the same type replaces
            // the first.
            Parameters[parameter_.Type] = parameter_;
        }

        public override byte[] Data
        {
            get
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(ms))
                    {
                        byte[] res = null;

                        stream.writePacked(ms, _ncVersion);            // Version
                        stream.writePacked(ms, (ulong)SignalID);       // SignalID
                        stream.writePacked(ms, (ulong)Type);           // Type
                        stream.write(ms, TimeReceived);                // TimeReceived
                        // Bits 1, 2, 4, 8, 64, 128, 256 and 512 announce a value that follows.
                        // Bits 32 and 1024 are the flag itself with no body, and 16 announces the
                        // parameter map written last. Example: DeviceID and ZoneNo set with some
                        // parameters gives 1 | 8 | 16 = 25, hex 19.
                        ulong ulMask =
                            // Device ID
                            (ulong)(DeviceID != null ? 1 : 0) |
                            // PartitionNo
                            (ulong)(PartitionNo != null ? 2 : 0) |
                            // ObjectID
                            (ulong)(ObjectID != null ? 4 : 0) |
                            // ZoneNo
                            (ulong)(ZoneNo != null ? 8 : 0) |
                            // Parameters
                            (ulong)(Parameters.Any() ? 16 : 0) |
                            // IsFilteredByTTL
                            (ulong)(IsFilteredByTTL ? 32 : 0) |
                            // DelayedUntil
                            (ulong)(DelayedUntil != null ? 64 : 0) |
                            // FilterID
                            (ulong)(FilterID != null ? 128 : 0) |
                            // DpuStatus
                            (ulong)(DpuStatus != null ? 256 : 0) |
                            // TTL
                            (ulong)(TTL.Ticks > 0 ? 512 : 0) |
                            // IsGenerated
                            (ulong)(IsGenerated ? 1024 : 0);
                        // Optional values follow in ascending bit order, skipping 16 and 32; the
                        // setter must consume them in exactly this order.
                        stream.writePacked(ms, ulMask);

                        // Write optional fields
                        if (DeviceID != null)
                            stream.writePacked(ms, (ulong)DeviceID.Value);
                        if (PartitionNo != null)
                            stream.writePacked(ms, (ulong)PartitionNo.Value);
                        if (ObjectID != null)
                            stream.writePacked(ms, (ulong)ObjectID.Value);
                        if (ZoneNo != null)
                            stream.writePacked(ms, (ulong)ZoneNo.Value);
                        if (DelayedUntil != null)
                            stream.write(ms, DelayedUntil.Value);
                        if (FilterID != null)
                            stream.writePacked(ms, (ulong)FilterID.Value);
                        // DpuStatus goes in as its own Data bytes, and the setter rebuilds a
                        // SignalStatus from them.
                        if (DpuStatus != null)
                            stream.write(ms, DpuStatus.Data, true);
                        if (TTL.Ticks > 0)
                            stream.writePacked(ms, (ulong)TTL.Ticks);

                        if (Parameters.Any())
                        {
                            // Write parameters map
                            stream.writePacked(ms, (ulong)Parameters.Count);

                            foreach (Parameter prm in Parameters.Values)
                            {
                                stream.writePacked(ms, (ulong)prm.Type);
                                // The writer wraps the same MemoryStream, so parameter bytes land
                                // in order with the packed fields written straight to ms.
                                prm.write(writer);
                            }
                        }

                        // Taken before the stream is disposed at the end of the using blocks.
                        res = ms.ToArray();

                        if (DumpSerialization)
                        {
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): Version      = {_ncVersion}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): Type         = {Type}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): TimeReceived = {TimeReceived}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): Mask         = {ulMask:X}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): DeviceID     = {DeviceID}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): PartitionNo  = {PartitionNo}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): ObjectID     = {ObjectID}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): ZoneNo       = {ZoneNo}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): DelayedUntil = {DelayedUntil}");
                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): FilterID     = {FilterID}");

                            foreach (Parameter prm in Parameters.Values)
                            {
                                System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): Parameter[{prm.Type}] = {prm}");
                            }

                            System.Diagnostics.Debug.WriteLine($"Signal({SignalID}): Data         = {BitConverter.ToString(res)}");
                        }

                        return res;
                    }
                }
            }
            set
            {
                // Fields assigned before a failing read keep their new values; nothing is rolled
                // back.
                using (MemoryStream ms = new MemoryStream(value))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        // Any version up to _ncVersion is accepted and read with the same layout;
                        // a higher one throws VersionException.
                        int nVersion = (int)stream.readPacked(ms);
                        if (nVersion > _ncVersion)
                            throw new VersionException(nVersion, _ncVersion, null);

                        SignalID = (long)stream.readPacked(ms);
                        Type = (SignalType)stream.readPacked(ms);
                        TimeReceived = stream.readDateTime(ms);
                        ulong ulMask = stream.readPacked(ms);
                        // Each optional field is assigned on every read and set to null when its
                        // bit is clear, so no earlier value survives in these properties.
                        DeviceID = (ulMask & 1) == 0 ? null : new int?((int)stream.readPacked(ms));
                        PartitionNo = (ulMask & 2) == 0 ? null : new int?((int)stream.readPacked(ms));
                        ObjectID = (ulMask & 4) == 0 ? null : new int?((int)stream.readPacked(ms));
                        ZoneNo = (ulMask & 8) == 0 ? null : new int?((int)stream.readPacked(ms));
                        DelayedUntil = (ulMask & 64) == 0 ? null : new DateTime?(stream.readDateTime(ms));
                        FilterID = (ulMask & 128) == 0 ? null : new long?((long)stream.readPacked(ms));
                        DpuStatus = (ulMask & 256) == 0 ? null : new SignalStatus() { Data = stream.readBytes(ms, 0) };
                        // A clear bit 512 gives a zero TTL.
                        TTL = new TimeSpan((ulMask & 512) != 0 ? (long)stream.readPacked(ms) : 0);
                        IsGenerated = ((ulMask & 1024) != 0);

                        // Read parameters
                        if ((ulMask & 16) != 0)
                        {
                            int ncEntries = (int)stream.readPacked(ms);

                            for (int nEntry = 0; nEntry < ncEntries; ++nEntry)
                            {
                                ParameterType typParameter = (ParameterType)stream.readPacked(ms);
                                Parameter prmParameter = Parameter.createInstance(typParameter);

                                // A body carries no length, so an unknown type ends the list: the
                                // bodies after it cannot be found.
                                if (prmParameter == null)
                                    break;

                                // The reader wraps the same MemoryStream, so the body is read from
                                // where the packed type code ended.
                                prmParameter.read(reader);

                                // Entries are added to the existing dictionary, and a repeated
                                // type keeps the last body read.
                                Parameters[typParameter] = prmParameter;
                            }
                        }

                        // Bit 32 is the flag alone with no body, so reading it after the map does
                        // not move the stream.
                        IsFilteredByTTL = ((ulMask & 32) != 0);
                    }
                }
            }
        }

        public Signal()
        {
        }

        /// <summary>
        /// Passes the given ID to Message; all other fields keep their defaults.
        /// </summary>
        public Signal(MessageID id_) :
            base(id_)
        {
        }

        /// <summary>
        /// Parameters and DpuStatus are copied into new objects; the message ID only with
        /// bCopyMessageID_.
        /// </summary>
        public Signal(Signal signal_, bool bCopyMessageID_=false) :
            base(bCopyMessageID_ ? signal_.ID : (MessageID)Guid.NewGuid())
        {
            SignalID = signal_.SignalID;
            Type = signal_.Type;
            ObjectID = signal_.ObjectID;
            DeviceID = signal_.DeviceID;
            PartitionNo = signal_.PartitionNo;
            ZoneNo = signal_.ZoneNo;
            FilterID = signal_.FilterID;
            IsFilteredByTTL = signal_.IsFilteredByTTL;
            TimeReceived = signal_.TimeReceived;
            DelayedUntil = signal_.DelayedUntil;
            TTL = signal_.TTL;
            IsGenerated = signal_.IsGenerated;
            DpuStatus = signal_.DpuStatus == null ? null : new SignalStatus(signal_.DpuStatus);
            // Reading signal_.Parameters creates the source's dictionary if it was null, so the
            // copy always gets its own dictionary, empty or not.
            _dicParameters = signal_.Parameters.ToDictionary(p => p.Key, p => p.Value.clone());
        }
    }
}
