namespace rallavio.aip
{
    /// <summary>
    /// Represents failure notifications regarding to initiator message.
    /// </summary>
    public class Failure
    {
        /// <summary>
        /// Gets failure initiator message.
        /// </summary>
        public Message Message { get; private set; }
        /// <summary>
        /// Gets failure reason.
        /// </summary>
        public FailureReason Reason { get; private set; }
        
        /// <summary>
        /// Message and reason are set once here and are read-only to callers.
        /// </summary>
        public Failure(Message msg_, FailureReason reason_)
        {
            Message = msg_;
            Reason = reason_;
        }

    }

}
