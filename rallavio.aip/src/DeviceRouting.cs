/*
 * Carries a device-to-object mapping, a set of alarmed device IDs and an IsUpdate bit. Data writes
 * a version, a flag byte, the mapping as a count followed by key/value pairs, and the alarmed set
 * as a count followed by IDs. The setter reads that layout back into fresh collections. The copy
 * constructor builds new collections, so the copy can change without touching the source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using rallavio;

namespace rallavio.aip {
    //------------------------------------------------------------------------

    /**
     * Device routing
     */
    public class DeviceRouting : Message
    {
        //====================================================================

        private const int   _ncVersion = 1;

        //====================================================================

        // Bool combination stored in a bit-wise flag
        [Flags]
        private enum Flags : byte {
            /// <summary>
            /// This is the only flag bit, so the remaining bits of the byte are written as zero.
            /// </summary>
            IsUpdate = 0x01,
        };
        //====================================================================

        /**
         * Tells whether the routing is partial or complete
         */
        public bool IsUpdate {
            get; set;
        }
        /**
         * Collection of device objects
         */
        public Dictionary<int, int> DeviceObjects { get; set; }
            = new Dictionary<int, int>();

        /**
         * Set of alarmed devices.
         */
        public SortedSet<int> AlarmedDevices { get; set; }
            = new SortedSet<int>();          // deviceID
        //--------------------------------------------------------------------

        #region ### overrides  

        /**
         * Binarize data
         */
        public override byte[] Data {
            get {
                using (var ms = new MemoryStream()) {
                    ms.writePacked(_ncVersion);

                    var eFlags = IsUpdate ? Flags.IsUpdate : 0;

                    ms.WriteByte((byte)eFlags);

                    // Each pair is written key first, then value, and the reader expects exactly
                    // that order. IDs are cast to ulong here and cast back to int on read.
                    ms.writePacked((ulong)DeviceObjects.Count);                 // Device objects count
                    foreach (var kvp in DeviceObjects) {
                        ms.writePacked((ulong)kvp.Key);                         // nDeviceID
                        ms.writePacked((ulong)kvp.Value);                       // nObjID
                    }

                    ms.writePacked((ulong)AlarmedDevices.Count);                // Alarmed devices count
                    // A SortedSet enumerates in ascending order, so the IDs go out sorted. For
                    // example, {7, 3} is written as the count 2 followed by 3 and 7.
                    foreach (var dvid in AlarmedDevices) {
                        ms.writePacked((ulong)dvid);                            // nDeviceID
                    }

                   ms.Close();
                   return ms.ToArray();
                }


            }
            set {
                using (var ms = new MemoryStream(value)) {
                    // Check if it is of current ver
                    var nVer = (int)ms.readPacked();
                    if (nVer > _ncVersion)
                        throw new VersionException(nVer, _ncVersion);

                   // Save the mode
                    var eFlags = (Flags)(byte)ms.ReadByte();

                    // Is update
                    IsUpdate = eFlags.HasFlag(Flags.IsUpdate);

                    // Device <-> IFDObject mapping
                    var cnt = (int)ms.readPacked();
                    // A count beyond the remaining bytes is rejected before the dictionary is
                    // built or any pair is read.
                    if (cnt > ms.Length - ms.Position)
                        throw new InvalidDataException("Element count exceeds message size");
                    // A new dictionary replaces the old one rather than clearing it, so a
                    // reference taken before this assignment keeps its old contents.
                    DeviceObjects = new Dictionary<int, int>();
                    while (cnt-- > 0) {
                        var nDevID = (int)ms.readPacked();
                        var nObjID = (int)ms.readPacked();

                        // The indexer overwrites on a repeated key, so the last pair wins. For
                        // example, pairs (5,1) and (5,2) leave {5: 2}.
                        DeviceObjects[nDevID] = nObjID;
                    }

                    // Alarmed Devices
                    cnt = (int)ms.readPacked();
                    if (cnt > ms.Length - ms.Position)
                        throw new InvalidDataException("Element count exceeds message size");
                    AlarmedDevices = new SortedSet<int>();
                    while (cnt-- > 0) {
                        var devID = (int)ms.readPacked();
                        // Add ignores duplicates, so an ID repeated in the payload is kept once.
                        AlarmedDevices.Add(devID);
                    }
                }
            }
        }

        //--------------------------------------------------------------------

        #region ### (de)serialization
        
        /**
         * Default constructor.
         */
        public DeviceRouting() { }
        public DeviceRouting(MessageID id_) : base(id_) { }
        /// <summary>
        /// DeviceObjects and AlarmedDevices are copied into new collections.
        /// </summary>
        public DeviceRouting(DeviceRouting routing_) {
            IsUpdate = routing_.IsUpdate;
            DeviceObjects = new Dictionary<int, int>(routing_.DeviceObjects);
            AlarmedDevices = new SortedSet<int>(routing_.AlarmedDevices);
        }

        #endregion
        #endregion
    }   // Class DeviceRouting
}   // Namespace rallavio.aip
