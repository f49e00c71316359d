/*
 * Declares Binarizer-serialized workstation messages: an abstract base that adds a user ID and an
 * AuthID to requests, and a result response.
 */
namespace rallavio.aip {
    /// <summary>
    /// Workstation messages base class
    /// </summary>
    public abstract class WorkstationMessage : ReflMessage {
        public int UserId { get; set; }
        public long AuthID { get; set; }

        public WorkstationMessage() { }
        public WorkstationMessage(MessageID id_) : base(id_) { }
    }
    /// <summary>
    /// Workstation result response
    /// </summary>
    public class WorkstationResultResponse : ReflMessage {
        /// <summary>
        /// A freshly built response reports success until Success is set to false.
        /// </summary>
        public bool Success { get; set; } = true;
        public string Message { get; set; }

        public WorkstationResultResponse() { }
        public WorkstationResultResponse(MessageID id_) : base(id_) { }
    }    
}
