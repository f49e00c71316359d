/*
 * Gives subclasses a Data property that hands the whole instance to Binarizer, so derived messages
 * declare only properties and have no hand-written byte layout.
 */
using System.IO;
using System.Linq;

namespace rallavio.aip {
    /// <summary>
    /// Refl version of Message
    /// </summary>
    public abstract class ReflMessage : Message {
        public override byte[] Data {
            get {
                using (var strm = new MemoryStream()) {
                    // The "Data" name is passed to both Binarize and DeBinarize, so the two
                    // directions receive the same argument.
                    Binarizer.Binarize(strm, this, "Data");

                    return strm.ToArray();
                }
            }
            set {
                using (var strm = new MemoryStream(value)) {
                    Binarizer.DeBinarize(strm, this, "Data");
                }
            }
        }

        public ReflMessage() { }
        public ReflMessage(MessageID id_) : base(id_) { }
    }
}
