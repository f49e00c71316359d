namespace rallavio.aip
{
    public class Ping: Message
    {
        #region constructors
        /// <summary>
        /// Init a new instance of <see cref="Ping"/> class.
        /// </summary>
        public Ping()
        {
        }
        /// <summary>
        /// Init a new instance of <see cref="Ping"/> class with giuen identifier.
        /// </summary>
        public Ping(MessageID id_)
            : base(id_)
        {
        }
        #endregion constructors
        #region Message
        /// <summary>
        /// Represents raw data.
        /// </summary>
        public override byte[] Data
        {
            // Ping carries no payload; each get returns a new empty array.
            get =>  new byte[0];
            // Incoming bytes are ignored, so there is no version check.
            set
            {
            }
        }
        #endregion Message
    }
}
