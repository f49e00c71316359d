/*
 * Describes hosts and identifies them by the pair of fingerprint and port. HostInfo holds a host's
 * stored record. HostID is the key form of that record and is built implicitly from a HostInfo.
 * Its equality, hash and ordering all depend only on that pair, so it can key dictionaries such as
 * the host-to-resources map in the messages.
 */
using System;

using rallavio.utils;

namespace rallavio.unitman
{
    [Serializable]
    public class HostInfo : Cloneable<HostInfo>
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Fingerprint { get; set; }
        public int Port { get; set; }
        public bool IsActive { get; set; }
        public DateTime DateModify { get; set; }
    }

    [Serializable]
    public class HostID : IComparable<HostID>
    {
        public string Fingerprint { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Casting to object turns the null checks into reference comparisons, because comparing
        /// HostID values directly here would call this operator again and recurse. Two nulls are
        /// equal; a null and a non-null are not, since Equals rejects a null argument.
        /// </summary>
        public static bool operator ==(HostID idA_, HostID idB_)
        {
            return (object)idA_ == null && (object)idB_ == null || (object)idA_ != null && idA_.Equals((object)idB_);
        }

        public static bool operator !=(HostID idA_, HostID idB_)
        {
            return !(idA_ == idB_);
        }

        /// <summary>
        /// Copies only Fingerprint and Port, so a HostInfo converts to the same key whatever its
        /// Id, Name or IsActive.
        /// </summary>
        public static implicit operator HostID(HostInfo host_)
        {
            return new HostID() { Fingerprint = host_.Fingerprint, Port = host_.Port };
        }

        public override bool Equals(object obj)
        {
            return obj is HostID &&
                this.Fingerprint.Equals((obj as HostID).Fingerprint) &&
                this.Port.Equals((obj as HostID).Port);
        }

        /// <summary>
        /// Hashes the "fingerprint:port" text, which agrees with Equals: equal fingerprint and port
        /// give equal strings and so equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}", Fingerprint, Port);
        }

        public int CompareTo(object other)
        {
            HostID o = other as HostID;

            return o == null ? 1 : this.ToString().CompareTo(o.ToString());
        }

        /// <summary>
        /// Any non-null id sorts after null (returns 1). Otherwise the order is the text order of
        /// "fingerprint:port", so ports compare as text: "ab:9" sorts after "ab:80".
        /// </summary>
        public int CompareTo(HostID other)
        {
            return other == null ? 1 : this.ToString().CompareTo(other.ToString());
        }
    }
}
