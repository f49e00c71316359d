using System.Net;

namespace rallavio.aip
{
    /// <summary>
    /// Represents announce message using in communication between rallavio.aip.devio.theclient user code and rallavio.devio.theclient module.
    /// </summary>
    public class Announce
    {
        /// <summary>
        /// Represents unit announce request message.
        /// </summary>
        public Message Message { get; set; }
        /// <summary>
        /// Broadcasting adapter IP address.
        /// </summary>
        public IPAddress HostIP{ get; set; }
    }
}
