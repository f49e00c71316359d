using System.Collections.Generic;

namespace rallavio.aip {
    /// <summary>
    /// Request Workstation resources from Workstation manager
    /// </summary>
    public class WSResourcesRequest : WorkstationMessage {
        public WSResourcesRequest() { }
        public WSResourcesRequest(MessageID id_) : base(id_) { }
    }

    /// <summary>
    /// Response for Workstation resources from DP
    /// </summary>
    public class WSResourcesResponse : ReflMessage {
        /// <summary>
        /// The values are typed as object, so what can be sent depends on what Binarizer can
        /// handle.
        /// </summary>
        public Dictionary<string, object> Resources { get; private set; }
            = new Dictionary<string, object>();

        public WSResourcesResponse() { }
        public WSResourcesResponse(MessageID id_) : base(id_) { }
    }
}
