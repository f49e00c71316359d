/*
 * Keeps a list of signals and encodes the tracked parameters they carry. reset writes a versioned
 * header with the first signal's full values, and add returns a record holding only the parameters
 * that changed since the previous signal. The decoding constructor replays the header into the
 * given signal and each record into a new signal built from the previous one. Each chunk byte
 * holds a parameter type in its low seven bits, and bit 0x80 marks the first chunk of a new
 * signal.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace rallavio.aip
{
    //===============================================================
    /// <summary>
    /// Трек сигнала, оставляемый сервером за собой (BayTs, ChgZ)
    /// </summary>
    public class SignalTrackEx
    {
        /// <summary>
        /// Fixed set and order of tracked parameters; their type values must fit in seven bits,
        /// since the high bit of a chunk byte is the record marker.
        /// </summary>
        private static readonly ParameterType[] _arcTrackParams =
        {
            ParameterType.TimeLocation,
            ParameterType.Location,
            ParameterType.Direction,
            ParameterType.Speed,
            ParameterType.PCN_Peleng
        };

        /// <summary>
        /// параметры сигнала
        /// </summary>
        public byte[] SignalData { get; private set; }

        public List<Signal> Signals { get; private set; } = new List<Signal>();

        private int? _nSignalCode = null;
        public int SignalCode
        {
            get
            {
                // Read once from the first signal's event ID and cached until reset.
                return
                    (_nSignalCode ?? (_nSignalCode = Signals.First().Parameters.getUnsigned(ParameterType.PCN_Event_ID)))
                    .Value;
            }
        }

        /// <summary>
        /// ID сигнала
        /// </summary>
        private long? _lSignalID = null;
        public long SignalID
        {
            get
            {
                return (_lSignalID ?? (_lSignalID = Signals.First().SignalID)).Value;
            }
        }

        /// <summary>
        /// добавить в трек следующую запись
        /// </summary>
        /// <param name="signal_"></param>
        /// <returns></returns>
        public byte[] add(Signal signal_)
        {
            // Signals always holds at least one entry after construction, so a previous signal
            // exists here.
            Signal prevSignal = Signals.Last();

            using (var ms = new MemoryStream())
            using (var wr = new BinaryWriter(ms))
            {
                int startChunk = 0x80;

                foreach (var ptp in _arcTrackParams)
                {
                    Parameter prmPrev = prevSignal.Parameters.tryGetValue(ptp);
                    Parameter prmCurr = signal_.Parameters.tryGetValue(ptp);
                    if (null != prmCurr && (null == prmPrev || !prmCurr.Equals(prmPrev)))
                    {
                        // Only the first changed parameter carries bit 0x80; later ones in the
                        // same record have it clear.
                        ms.WriteByte((byte)(startChunk | (int)ptp));
                        startChunk = 0;
                        // The full value is written, not a diff, matching readChunk, which calls
                        // read.
                        prmCurr.write(wr);
                    }
                }

                Signals.Add(signal_);
                // When nothing changed, the returned array is empty, yet the signal is still
                // added.
                return ms.ToArray();
            }
        }

        public void reset(Signal signal_)
        {
            Signals.Clear();
            // Cached code and ID are cleared so that they are read from the new first signal.
            _nSignalCode = null;
            _lSignalID = null;
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter ws = new BinaryWriter(ms))
            {
                ms.WriteByte(_btcVersion);

                foreach (var ptp in _arcTrackParams)
                {
                    var prm = signal_.Parameters.tryGetValue(ptp);

                    if (null != prm)
                    {
                        // Header chunks have the high bit clear, so reading them fills the first
                        // signal instead of starting a new one.
                        ms.WriteByte((byte)ptp);
                        prm.write(ws);
                    }
                }

                SignalData = ms.ToArray();
                Signals.Add(signal_);
            }
        }

        const byte _btcVersion = (byte)1;

        public SignalTrackEx(Signal signal_)
        {
            reset(signal_);
        }

        public SignalTrackEx(Signal signal_, byte[] arbtSignalData_, byte[] arbtTrackData_)
        {
            //список сигналов
            Signals.Add(signal_);

            using (MemoryStream ms = new MemoryStream(arbtSignalData_))
            using (BinaryReader rd = new BinaryReader(ms))
            {
                var fmt = rd.ReadByte();
                // Data whose first byte is not format version 1 is rejected with VersionException.
                if (_btcVersion != fmt)
                    throw new VersionException(fmt, _btcVersion, "SignalTrack format error");

                while (ms.Position < arbtSignalData_.Length)
                    readChunk(rd);
            }

            if (null != arbtTrackData_)
            {
                using (MemoryStream ms = new MemoryStream(arbtTrackData_))
                using (BinaryReader rd = new BinaryReader(ms))
                {
                    while (ms.Position < arbtTrackData_.Length)
                        readChunk(rd);
                }
            }
        }

        private void readChunk(BinaryReader rd_)
        {
            int chunk = rd_.ReadByte();

            var lastSignal = Signals.Last();

            if (0 != (chunk & 0x80))
            {
                // A marked chunk starts a new signal built from the last one; this chunk and the
                // following unmarked ones fill it.
                lastSignal = new Signal(lastSignal, false);
                Signals.Add(lastSignal);
            }

            var prmid = (ParameterType)(chunk & 0x7f);

            Parameter prm = lastSignal.Parameters.tryGetValue(prmid);
            if (null == prm)
            {
                // A parameter type the signal lacks is created and stored before its value is
                // read.
                prm = Parameter.createInstance(prmid);
                lastSignal.Parameters[prmid] = prm;
            }

            if (prm != null)
            {
                prm.read(rd_);
            }
        }
    }
}
