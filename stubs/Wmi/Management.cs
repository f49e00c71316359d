// Stand-in for WMI (System.Management), which Mono does not implement: not the real one. Only the members that
// UnitManClient's ResourceLogic calls. It answers "select * from CLASS [where PROP = VALUE | PROP like 'PATTERN']"
// for the classes that the Resources enum names, with this machine's values (Machine.cs); a class or namespace
// that this machine has nothing for (SQL Server, installed products) has no instances.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(IDictionary<string, object> values_)
        {
            Properties = new PropertyDataCollection(values_);
        }

        public PropertyDataCollection Properties { get; }

        /// <summary>
        /// A property the instance lacks gives null here, where System.Management's indexer throws
        /// ManagementException.
        /// </summary>
        public object this[string sName_] => Properties[sName_]?.Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, object> values_) : base(values_) { }
    }

    public class PropertyDataCollection
    {
        private readonly IDictionary<string, object> _values;

        internal PropertyDataCollection(IDictionary<string, object> values_) { _values = values_; }

        /// <summary>A property that the instance does not have is null.</summary>
        public PropertyData this[string sName_] =>
            sName_ != null && _values.ContainsKey(sName_) ? new PropertyData(sName_, _values[sName_]) : null;
    }

    public class PropertyData
    {
        internal PropertyData(string sName_, object value_) { Name = sName_; Value = value_; }
        public string Name { get; }
        public object Value { get; }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items_) { _items = items_.ToList(); }

        public int Count => _items.Count;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_items.GetEnumerator());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementBaseObject>.Enumerator _inner;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator inner_) { _inner = inner_; }

            public ManagementBaseObject Current => _inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => _inner.MoveNext();
            public void Reset() => throw new NotSupportedException();
            public void Dispose() { }
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string sPath_) { Path = sPath_; }
        public string Path { get; }
    }

    public class ManagementPath
    {
        public ManagementPath(string sPath_) { Path = sPath_; }
        public string Path { get; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementClass
    {
        private readonly ManagementScope _scope;
        private readonly ManagementPath _path;

        public ManagementClass(ManagementScope scope_, ManagementPath path_, ObjectGetOptions options_)
        {
            _scope = scope_;
            _path = path_;
        }

        public ManagementObjectCollection GetInstances() => ManagementObjectSearcher.Query(_scope?.Path, _path.Path, null);
    }

    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only "select *" with at most one "=" or "like" condition parses in this stub; WMI
        /// accepts fuller WQL, such as property lists or conditions joined with and.
        /// </summary>
        private static readonly Regex _regexQuery = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)\s*(?:where\s+(\w+)\s*(=|like)\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
        private readonly string _sScope, _sQuery;

        public ManagementObjectSearcher(string sQuery_) : this(null, sQuery_) { }

        public ManagementObjectSearcher(string sScope_, string sQuery_)
        {
            _sScope = sScope_;
            _sQuery = sQuery_;
        }

        public ManagementObjectCollection Get()
        {
            var match = _regexQuery.Match(_sQuery);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + _sQuery);
            Func<IDictionary<string, object>, bool> filter = null;
            if (match.Groups[2].Success)
            {
                string sProp = match.Groups[2].Value, sValue = match.Groups[4].Value.Trim('\'', '"');
                var pattern = match.Groups[3].Value.Equals("like", StringComparison.OrdinalIgnoreCase)
                    ? new Regex("^" + Regex.Escape(sValue).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase)
                    : new Regex("^" + Regex.Escape(sValue) + "$", RegexOptions.IgnoreCase);
                filter = values => values.ContainsKey(sProp) && values[sProp] != null && pattern.IsMatch(Convert.ToString(values[sProp], Globalization.CultureInfo.InvariantCulture));
            }
            return Query(_sScope, match.Groups[1].Value, filter);
        }

        /// <summary>
        /// In this stub, a class this machine lacks, or any scope other than exactly root\cimv2
        /// (\\.\root\cimv2 included), gives an empty collection. WMI throws ManagementException for
        /// a class or namespace that does not exist, and reads \\.\root\cimv2 as the default
        /// namespace.
        /// </summary>
        internal static ManagementObjectCollection Query(string sScope_, string sClass_, Func<IDictionary<string, object>, bool> filter_)
        {
            // Only the default namespace has anything on this machine.
            var instances = sScope_ == null || sScope_.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase)
                ? Machine.Instances(sClass_)
                : Enumerable.Empty<IDictionary<string, object>>();
            return new ManagementObjectCollection(instances.Where(i => filter_ == null || filter_(i)).Select(i => new ManagementObject(i)));
        }

        public void Dispose() { }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string sMessage_) : base(sMessage_) { }
    }
}
