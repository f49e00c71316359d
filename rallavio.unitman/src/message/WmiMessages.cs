/*
 * Defines the request, response and notification messages about hosts, units, unit files,
 * resources, signatures and links. Every message here derives from UnitmanDBMessage, whose
 * constructor gives it a new RequestUnique GUID. Each concrete constructor sets MsgType, and where
 * a request has a matching response type both set the same value; HostUnitsRequest and
 * HostUnitsResponse both use ListHostUnits, for example. So MsgType names the operation rather
 * than the direction. Messages derived from UnitmanGUIMessage also carry an AuthID. Payloads are
 * plain lists and dictionaries, some keyed by HostID, UnitID or Guid.
 */
using System;
using System.Collections.Generic;

using rallavio.aip;

namespace rallavio.unitman.message
{
    [Serializable]
    public abstract class UnitmanDBMessage
    {
        /// <summary>
        /// Only derived types can assign it, so receivers cannot change a message's operation tag.
        /// </summary>
        public UnitmanDBMessages MsgType { get; protected set; }
        /// <summary>
        /// The constructor gives each new message its own GUID; the public setter allows it to be
        /// replaced afterwards, for instance with another message's value.
        /// </summary>
        public Guid RequestUnique { get; set; }

        public UnitmanDBMessage()
        { this.RequestUnique = Guid.NewGuid(); }
    }

    [Serializable]
    public abstract class UnitmanGUIMessage : UnitmanDBMessage
    {
        /// <summary>
        /// Present only on messages derived from UnitmanGUIMessage; the DB-only messages have no
        /// AuthID.
        /// </summary>
        public long AuthID { get; set; }

        protected UnitmanGUIMessage() { }
    }

    [Serializable]
    public class HostUnitsRequest : UnitmanDBMessage
    {
        public HostUnitsRequest()
        { this.MsgType = UnitmanDBMessages.ListHostUnits; }

        public HostID Host { get; set; }
        public string HostName { get; set; }

        public List<int> RequiredFiles { get; set; }
    }

    [Serializable]
    public class HostUnitsResponse : UnitmanDBMessage
    {
        public HostUnitsResponse()
        { this.MsgType = UnitmanDBMessages.ListHostUnits; }

        public HostID Host { get; set; }
        public List<UnitInfo> Units { get; set; }
    }

    [Serializable]
    public class ResourcesDictionaryRequest : UnitmanDBMessage
    {
        /// <summary>
        /// A public field rather than a property; it starts null, so a request that does not set it
        /// carries no id.
        /// </summary>
        public int? nResourceId = null;

        public ResourcesDictionaryRequest()
        { this.MsgType = UnitmanDBMessages.ListResourcesDictionary; }
    }

    [Serializable]
    public class ResourcesDictionaryResponse : UnitmanDBMessage
    {
        public ResourcesDictionaryResponse()
        { this.MsgType = UnitmanDBMessages.ListResourcesDictionary; }

        public List<Resource> Resources { get; set; }
    }

    [Serializable]
    public class ResourcesStateRequest : UnitmanDBMessage
    {
        public ResourcesStateRequest()
        { this.MsgType = UnitmanDBMessages.UpdateResourcesState; }

        public HostID Host { get; set; }
        public List<Resource> Resources { get; set; }
        /// <summary>
        /// Resources and DeleteResources travel as two separate lists for the one host in the same
        /// request.
        /// </summary>
        public List<Resource> DeleteResources { get; set; }
    }

    [Serializable]
    public class UnitsStateRequest : UnitmanDBMessage
    {
        public UnitsStateRequest()
        { this.MsgType = UnitmanDBMessages.UpdateUnitsState; }

        public List<UnitInfo> Units { get; set; }
    }

    [Serializable]
    public class ListUnitFilesRequest : UnitmanDBMessage
    {
        public ListUnitFilesRequest()
        { this.MsgType = UnitmanDBMessages.ListUnitFiles; }
    }

    [Serializable]
    public class ListUnitFilesResponse : UnitmanDBMessage
    {
        public ListUnitFilesResponse()
        { this.MsgType = UnitmanDBMessages.ListUnitFiles; }

        public List<UnitFileInfo> Files { get; set; }
        /// <summary>
        /// Keyed by int, with a list of ints per key.
        /// </summary>
        public Dictionary<int, List<int>> Dependents { get; set; }
    }

    [Serializable]
    public class UpdateUnitFilesRequest : UnitmanDBMessage
    {
        public UpdateUnitFilesRequest()
        { this.MsgType = UnitmanDBMessages.UpdateUnitFiles; }

        public List<UnitFileInfo> Files { get; set; }

        /// <summary>
        /// <namespace>unitman</namespace>, <files_list>
        /// </summary>
        public Dictionary<string, List<string>> References { get; set; }

        /// <summary>
        /// <assembly_file>, <reflection_types_list>
        /// </summary>
        public Dictionary<string, List<UnitInfo>> UnitTypes { get; set; }
    }

    [Serializable]
    public class SignaturesRequest : UnitmanDBMessage
    {
        /// <summary>
        /// A public field rather than a property; it starts null, so a request that does not set it
        /// carries no key id.
        /// </summary>
        public int? nKeyId = null;
        public SignaturesRequest()
        { this.MsgType = UnitmanDBMessages.ListSignatures; }
    }

    [Serializable]
    public class SignaturesResponse : UnitmanDBMessage
    {
        public SignaturesResponse()
        { this.MsgType = UnitmanDBMessages.ListSignatures; }

        public List<byte[]> Signatures { get; set; }
    }

    [Serializable]
    public class HostsRequest : UnitmanGUIMessage
    {
        public HostsRequest()
        { this.MsgType = UnitmanDBMessages.ListHosts; }
    }

    [Serializable]
    public class HostsResponse : UnitmanGUIMessage
    {
        public HostsResponse()
        { this.MsgType = UnitmanDBMessages.ListHosts; }

        public List<HostInfo> Hosts { get; set; }
        /// <summary>
        /// Keyed by HostID, which compares and hashes by fingerprint and port. Any HostID for the
        /// same pair finds the entry, including one converted implicitly from a HostInfo.
        /// </summary>
        public Dictionary<HostID, List<Resource>> Resources { get; set; }
    }

    [Serializable]
    public class UpdateHostsRequest : UnitmanGUIMessage
    {
        public UpdateHostsRequest()
        { this.MsgType = UnitmanDBMessages.UpdateHosts; }

        public List<HostInfo> Hosts { get; set; }
    }

    [Serializable]
    public class UnitTypesRequest : UnitmanGUIMessage
    {
        public UnitTypesRequest()
        { this.MsgType = UnitmanDBMessages.ListUnitTypes; }
    }

    [Serializable]
    public class UnitTypesResponse : UnitmanGUIMessage
    {
        public UnitTypesResponse()
        { this.MsgType = UnitmanDBMessages.ListUnitTypes; }

        public List<UnitInfo> Units { get; set; }
        /// <summary>
        /// Keys are uint values, the same type as UnitInfo.Type.
        /// </summary>
        public Dictionary<uint, List<ResourceRequirement>> Requirements { get; set; }
    }

    [Serializable]
    public class UpdateUnitTypeRequest : UnitmanGUIMessage
    {
        public UpdateUnitTypeRequest()
        { this.MsgType = UnitmanDBMessages.UpdateUnitType; }

        public UnitInfo Unit { get; set; }
        public List<ResourceRequirement> Requirements { get; set; }
        public bool Remove { get; set; }
    }

    [Serializable]
    public class UnitsRequest : UnitmanGUIMessage
    {
        public UnitsRequest()
        { this.MsgType = UnitmanDBMessages.ListUnits; }
    }

    [Serializable]
    public class UnitsResponse : UnitmanGUIMessage
    {
        public UnitsResponse()
        { this.MsgType = UnitmanDBMessages.ListUnits; }

        public List<UnitInfo> Units { get; set; }
        public Dictionary<Guid, HostID> UnitHosts { get; set; }
        /// <summary>
        /// Keyed by UnitID, so lookups depend on UnitID's own equality and hashing.
        /// </summary>
        public Dictionary<UnitID, List<uint>> DynamicPermissions { get; set; }

        /// <summary>
        /// Nullable, so the message can omit the time altogether.
        /// </summary>
        public DateTime? SrvTime { get; set; }
    }

    [Serializable]
    public class LinkStatesRequest : UnitmanGUIMessage
    {
        public LinkStatesRequest()
        { this.MsgType = UnitmanDBMessages.ListLinks; }
    }

    [Serializable]
    public class LinkStatesResponse : UnitmanGUIMessage
    {
        public LinkStatesResponse()
        { this.MsgType = UnitmanDBMessages.ListLinks; }
        
        public List<Link> Links { get; set; }
    }

    [Serializable]
    public class UpdateUnitRequest : UnitmanGUIMessage
    {
        public UpdateUnitRequest()
        { this.MsgType = UnitmanDBMessages.UpdateUnit; }

        public UnitInfo Unit { get; set; }
        public HostID Host { get; set; }

        public List<uint> DynamicPermissions { get; set; }

        public bool Remove { get; set; }
    }

    [Serializable]
    public class DynamicUnitRequest : UnitmanDBMessage
    {
        public DynamicUnitRequest()
        { this.MsgType = UnitmanDBMessages.DynamicUnit; }

        public string Unit { get; set; }
        public bool KillAll { get; set; }
    }

    [Serializable]
    public class ListResourceHistoryRequest : UnitmanGUIMessage
    {
        public ListResourceHistoryRequest()
        { this.MsgType = UnitmanDBMessages.ListResourceHistory; }

        public Resource Resource { get; set; }
        public HostID Host { get; set; }
        public DateTime Since {get;set;}
        public DateTime Till {get;set;}
    }

    [Serializable]
    public class ListResourceHistoryResponse : UnitmanGUIMessage
    {
        public ListResourceHistoryResponse()
        { this.MsgType = UnitmanDBMessages.ListResourceHistory; }

        public List<ResourceParameterHistory> History {get;set;}
    }

    [Serializable]
    public class ResultResponse : UnitmanDBMessage
    {
        /// <summary>
        /// Success starts true, so a ResultResponse reports failure only when Success is set to
        /// false.
        /// </summary>
        public ResultResponse()
        { this.MsgType = UnitmanDBMessages.Result;
            this.Success = true; }

        public bool Success { get; set; }
        /// <summary>
        /// Message and Id are public fields, not properties, and Id is an untyped object.
        /// </summary>
        public string Message;
        public object Id;
    }

    [Serializable]
    public class UnitsUpdatedNotification : UnitmanDBMessage
    {
        public UnitsUpdatedNotification()
        { this.MsgType = UnitmanDBMessages.NotifyUnitsUpdated; }

        /// <summary>
        /// Carries only the host's identity key.
        /// </summary>
        public HostID Host { get; set; }
    }
}
