/*
 * Holds one device's variables keyed by numeric ID. It serializes them either as a request, which
 * lists only the IDs, or as values, which list each ID with its Variant. The request bit is folded
 * into the first packed number together with the version. The setter clears Vars and refills it,
 * dropping values whose Variant type was not recognized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using rallavio;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * Device Variables
     */
    public class DeviceVars : Message
    {
        //====================================================================

        private const int    _ncVersion = 1;

        //====================================================================

        // Map of variables
        private Dictionary<uint, Variant>   _dicVars;

        //--------------------------------------------------------------------

        /**
         * Device ID
         */
        public int DeviceID { get; set; }

        /**
         * Current Values for variables
         */
        public IDictionary<uint, Variant> Vars { get => _dicVars ?? (_dicVars = new Dictionary<uint, Variant>()); }

        /**
         * Is request
         */
        public bool IsRequest { get; set; }

        //--------------------------------------------------------------------

        #region ### overrides  
        
        /**
         * Binarize data
         */
        public override byte[] Data {
            get {
                using (var ms = new MemoryStream()) {
                    // The low bit carries IsRequest and the upper bits carry version 1. A request
                    // therefore writes 3, and a value message writes 2.
                    ms.writePacked((ulong)(2 | (IsRequest ? 1 :0)));
                    ms.writePackedSigned(DeviceID);

                    // Variables
                    ms.writePacked((ulong)Vars.Count());
                    foreach (var kvp in Vars) {
                        ms.writePacked(kvp.Key);

                        // In request mode only the keys are sent, and the reader stores null for
                        // each one.
                        if (!IsRequest) kvp.Value.write(ms);
                    }

                    return ms.ToArray();
                }
            }
            set {
                using (var ms = new MemoryStream(value)) {
                    // Check if it is of current ver
                    var nVer = (int)ms.readPacked();

                    // Device ID
                    DeviceID = (int)ms.readPackedSigned();

                    // Is Request
                    var bIsReq = (nVer & 0x01) != 0;
                    // Once the request bit is taken off, the remaining bits are the version. For
                    // example, 3 gives IsRequest = true and version 1.
                    nVer >>= 1;

                    if (nVer > _ncVersion)
                        throw new VersionException(nVer, _ncVersion);

                    // IsRequest is assigned only after the version passes, because the loop below
                    // branches on it.
                    IsRequest = bIsReq;

                    var ulCnt = ms.readPacked();
                    if (ulCnt > (ulong)(ms.Length - ms.Position))
                        throw new InvalidDataException("Element count exceeds message size");

                    // Clearing through Vars also creates _dicVars if it was null. The loop relies
                    // on this when it writes to the field directly.
                    Vars.Clear();

                    // Count
                    for (ulong ul = 0; ul < ulCnt; ++ul) {
                        var nID = (uint)ms.readPacked();
                        if (IsRequest) _dicVars[nID]    = null;
                        else {
                            var var = new Variant().read(ms);

                            // A type tag that matched nothing leaves Value null, and that entry is
                            // skipped. Such entries therefore vanish after a round trip.
                            if (var.Value != null)  _dicVars[nID]  = var;
                        }
                    }
                }
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor.
         */
        public DeviceVars() { }
        public DeviceVars(MessageID id_) : base(id_) { }
        public DeviceVars(DeviceVars vars_) {
            // Duplicates through a serialize-and-parse round trip. In value mode, this also drops
            // entries whose values Variant cannot encode.
            Data = vars_.Data;
        }

        #endregion
        #endregion
    }   // Class DeviceVars
}   // Namespace rallavio.aip
