using System;

namespace rallavio.aip
{
    /// <summary>
    /// Represents an error raised when the data version is newer than the supported one.
    /// </summary>
    public class VersionException : Exception
    {
        /// <summary>
        /// Gets the version of the data.
        /// </summary>
        public int Version { get; private set; }
        /// <summary>
        /// Gets the supported version.
        /// </summary>
        public int SupportedVersion { get; private set; }

        /// <summary>
        /// sMsg_ defaults to null, which makes Exception supply its default message text.
        /// </summary>
        public VersionException(int nVersion_, int nSupportedVersion_, String sMsg_ = null)
            : base(sMsg_)
        {
            Version = nVersion_;
            SupportedVersion = nSupportedVersion_;
        }
    }
}
