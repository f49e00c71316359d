/*
 * Describes units (type, identity, configuration, version, files, address links and resources) and
 * the files and links attached to them, in forms that both binary and XML serialization can carry.
 * Values XML cannot hold directly are mirrored through attribute properties: VersionStr for
 * Version, AddressStr for IPAddress, SourceGuid and TargetGuid for UnitID, and AssemblyTypeStr for
 * the nullable enum. UnitInfo.clone copies its three child lists through cloneList and passes the
 * configuration across as text. AddressLink also exposes its ends and priority as an aip Link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using rallavio.aip;
using rallavio.utils;

namespace rallavio.unitman
{
    [Serializable]
    public class UnitInfo : Cloneable<UnitInfo>
    {
        /// <summary>
        /// Reported by Id only while GUID is empty; once a GUID is set, Id is derived from it
        /// instead.
        /// </summary>
        private int _id;
        /// <summary>
        /// Not binary-serialized; after deserialization Config is rebuilt from ConfigStr on its
        /// first read.
        /// </summary>
        [NonSerialized]
        private XElement _config = null;

        [XmlAttribute]
        public int Id
        {
            // Reads GUID bytes 12 to 15 as a big-endian int. For example, trailing bytes 00 00 01
            // 02 give 258, and a byte 12 of 0x80 or more makes the result negative.
            get
            {
                byte[] guidBytes;
                return GUID == Guid.Empty ?
                    this._id :
                    (guidBytes = GUID.ToByteArray())[15] + (guidBytes[14] << 8) + (guidBytes[13] << 16) + (guidBytes[12] << 24);
            }
            set
            {
                this._id = value;
            }
        }
        [XmlAttribute]
        public uint Type { get; set; }
        [XmlAttribute]
        public InfoClass Class { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public Guid GUID { get; set; }
        [XmlAttribute]
        public bool IsDynamic { get; set; }

        /// <summary>
        /// Parses ConfigStr on first read and caches the element. Text that fails to parse leaves
        /// Config null, and each later read tries the parse again. Once an element is cached,
        /// changing ConfigStr has no effect, and setting Config does not update ConfigStr.
        /// </summary>
        public XElement Config
        {
            get
            {
                if (this._config == null && !string.IsNullOrWhiteSpace(this.ConfigStr))
                {
                    try { this._config = XElement.Parse(this.ConfigStr); }
                    catch { }
                }

                return this._config;
            }
            set { this._config = value; }
        }
        [XmlIgnore]
        public string ConfigStr { get; set; }

        [XmlAttribute]
        public UnitModes Mode { get; set; }
        [XmlIgnore]
        public UnitStates State { get; set; }

        public object KeyPair { get; set; }
        public object KeyPublic { get; set; }

        [XmlIgnore]
        public Version UnitVersion { get; set; }

        [XmlAttribute]
        public string VersionStr
        {
            get { return this.UnitVersion == null ? null : this.UnitVersion.ToString(); }
            // Empty or blank text maps to null; other text must be accepted by Version.Parse or
            // the setter throws.
            set { this.UnitVersion = string.IsNullOrWhiteSpace(value) ? null : Version.Parse(value); }
        }

        [XmlIgnore]
        public DateTime LastUpdated { get; set; }

        [XmlAttribute]
        public int UnitFileId { get; set; }
        [XmlAttribute]
        public RallavioAssemblyTypes AssemblyType { get; set; }

        public List<UnitFileInfo> Files { get; private set; }
        public List<AddressLink> Links { get; private set; }
        public List<Resource> Resources { get; private set; }

        /// <summary>
        /// Built fresh on each read, so edits to the returned map do not reach Resources. A
        /// resource named R with instance i and parameter P gives the key "R[i]:P"; two parameters
        /// producing the same key make ToDictionary throw.
        /// </summary>
        public IDictionary<string, object> ResourceParameters
        {
            get
            {
                return Resources.SelectMany(r =>
                    r.Parameters.Select(p =>
                        new { key = string.Format("{0}[{1}]:{2}", r.Name, r.Instance, p.Name), value = p.Value })).
                    ToDictionary(p => p.key, p => p.value);
            }
        }

        public UnitInfo()
        {
            this.Files = new List<UnitFileInfo>();
            this.Links = new List<AddressLink>();
            this.Resources = new List<Resource>();
        }

        public override UnitInfo clone()
        {
            UnitInfo copy = base.clone();
            // The config goes across as text, so the copy re-parses its own element instead of
            // sharing one; text that does not parse is copied as it is.
            copy.ConfigStr = this.Config == null ? this.ConfigStr : this.Config.ToString();
            base.cloneList(this.Files, copy.Files);
            base.cloneList(this.Links, copy.Links);
            base.cloneList(this.Resources, copy.Resources);

            return copy;
        }
    }

    [Serializable]
    public class UnitFileInfo : Cloneable<UnitFileInfo>, IComparable<UnitFileInfo>
    {
        [XmlAttribute]
        public int Id { get; set; }
        [XmlAttribute]
        public string Name { get; set; }

        [XmlIgnore]
        public Version FileVersion { get; set; }

        [XmlAttribute]
        public string VersionStr
        {
            get { return this.FileVersion == null ? null : this.FileVersion.ToString(); }
            // Text goes straight to Version.Parse, so it must be a valid version string.
            set { this.FileVersion = Version.Parse(value); }
        }

        [XmlAttribute]
        public DateTime Released { get; set; }

        [XmlAttribute]
        public string AssemblyTypeStr
        {
            get{ return this.AssemblyType.HasValue ? this.AssemblyType.Value.ToString() : null; }
            // Null is ignored and leaves AssemblyType unchanged. Other text must be a name or
            // number that Enum.Parse accepts for RallavioAssemblyTypes, or it throws.
            set{ if(value != null) this.AssemblyType = (RallavioAssemblyTypes)Enum.Parse(typeof(RallavioAssemblyTypes), value); }
        }

        [XmlIgnore]
        public RallavioAssemblyTypes? AssemblyType { get; set; }

        /// <summary>
        /// Left out of XML. In binary serialization and clones it holds the ids of other files.
        /// </summary>
        [XmlIgnore]
        public List<int> RequiredFileIds { get; private set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Works as an equality test over public properties other than Data. It returns 0 when all
        /// compared properties match and -1 at the first difference, never 1, so it gives no
        /// ordering. Values that are not IComparable, such as the RequiredFileIds list, are
        /// skipped. A null here against a value in other counts as a difference.
        /// </summary>
        public int CompareTo(UnitFileInfo other)
        {
            foreach (var pi in this.GetType().GetProperties())
            {
                if (pi.Name == "Data")
                    continue;

                var v0 = pi.GetValue(this);
                var v1 = pi.GetValue(other);
                if (v0 != null && pi.GetValue(this) is IComparable && (pi.GetValue(this) as IComparable).CompareTo(pi.GetValue(other)) != 0)
                    return -1;
                else if (v0 == null && v1 != null)
                    return -1;
            }

            return 0;
        }

        public UnitFileInfo()
        {
            this.RequiredFileIds = new List<int>();
        }

        public override UnitFileInfo clone()
        {
            UnitFileInfo copy = base.clone();
            copy.RequiredFileIds.AddRange(this.RequiredFileIds);

            return copy;
        }
    }

    [Serializable]
    public class AddressLink : Cloneable<AddressLink>
    {
        /// <summary>
        /// Two links match on Priority and on the GUIDs of both ends; Address is ignored. The hash
        /// combines only the Source and Target hashes, so links that differ just in Priority share
        /// a hash and Equals separates them.
        /// </summary>
        private class AddressLinkComparer : IEqualityComparer<AddressLink>
        {
            public bool Equals(AddressLink l_, AddressLink r_)
            {
                return
                    l_.Priority == r_.Priority &&
                    l_.Source.GUID == r_.Source.GUID &&
                    l_.Target.GUID == r_.Target.GUID;
            }

            public int GetHashCode(AddressLink lnk_)
            {
                return (lnk_.Source.GetHashCode() ^ lnk_.Target.GetHashCode()).GetHashCode();
            }
        }

        [XmlIgnore]
        public IPAddress Address { get; set; }
        [XmlAttribute]
        public string AddressStr
        {
            get { return this.Address == null ? string.Empty : this.Address.ToString(); }
            // A missing address reads as an empty string, and empty or blank text sets null, so a
            // null address round-trips through XML.
            set { this.Address = string.IsNullOrWhiteSpace(value) ? null : IPAddress.Parse(value); }
        }
        [XmlAttribute]
        public int Priority { get; set; }

        [XmlIgnore]
        public UnitID Source { get; set; }
        [XmlAttribute]
        public Guid SourceGuid
        {
            get { return (Guid)this.Source; }
            set { this.Source = (UnitID)value; }
        }

        [XmlIgnore]
        public UnitID Target { get; set; }
        [XmlAttribute]
        public Guid TargetGuid
        {
            get { return (Guid)this.Target; }
            set { this.Target = (UnitID)value; }
        }

        /// <summary>
        /// Builds a new aip Link on each read with the same ends and priority; Address is not
        /// carried over.
        /// </summary>
        public Link aipLink
        {
            get { return new Link(this.Source, this.Target) { Priority = this.Priority }; }
        }
    }
}
