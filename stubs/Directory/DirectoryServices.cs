// Stand-in for the ADSI client types of System.DirectoryServices that this program calls, answered
// from the LDIF directory of LdifDirectory (the domain-controller stand-in).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public class DirectoryEntry : IDisposable
    {
        readonly string _path;
        LdifEntry _entry;

        public DirectoryEntry(string path) { _path = path; }

        // Bound on first use, as ADSI binds.
        internal LdifEntry Entry { get { return _entry ?? (_entry = LdifDirectory.Load().Bind(_path)); } }

        public PropertyCollection Properties { get { return new PropertyCollection(this); } }

        /// <summary>
        /// Does nothing in this stub, while the library's DirectoryEntry releases its bound ADSI
        /// object on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class PropertyCollection
    {
        readonly DirectoryEntry _owner;
        internal PropertyCollection(DirectoryEntry owner) { _owner = owner; }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(LdifDirectory.Load().Values(_owner.Entry, propertyName)); }
        }
    }

    public class PropertyValueCollection
    {
        readonly List<object> _values;
        internal PropertyValueCollection(List<object> values) { _values = values; }

        /// <summary>null without values, the value itself for one, an object[] for several.</summary>
        public object Value { get { return _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray(); } }
    }

    public class DirectorySearcher : IDisposable
    {
        readonly DirectoryEntry _root;
        readonly string _filter;
        readonly string[] _properties;
        readonly SearchScope _scope;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            _root = searchRoot; _filter = filter; _properties = propertiesToLoad; _scope = scope;
        }

        /// <summary>
        /// Stored but ignored here; in the library a nonzero PageSize makes FindAll page through
        /// results beyond the server's size limit.
        /// </summary>
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }

        public SearchResultCollection FindAll()
        {
            LdifDirectory directory = LdifDirectory.Load();
            IEnumerable<SearchResult> found = directory.Search(_root.Entry, _scope, directory.Filter(_filter))
                .Select(e => new SearchResult(directory, e, _properties));
            return new SearchResultCollection((SizeLimit > 0 ? found.Take(SizeLimit) : found).ToList());
        }

        public SearchResult FindOne() { return FindAll().Cast<SearchResult>().FirstOrDefault(); }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> _results;
        internal SearchResultCollection(List<SearchResult> results) { _results = results; }
        public IEnumerator GetEnumerator() { return _results.GetEnumerator(); }
        public void Dispose() { }
    }

    public class SearchResult
    {
        readonly ResultPropertyCollection _properties = new ResultPropertyCollection();

        // Only the requested attributes that the entry holds come back.
        internal SearchResult(LdifDirectory directory, LdifEntry entry, string[] properties)
        {
            // A null propertiesToLoad throws here, unlike the library, where no property list
            // loads all attributes.
            foreach (string name in properties)
            {
                List<object> values = directory.Values(entry, name);
                if (values.Count > 0) _properties.Values[name] = new ResultPropertyValueCollection(values);
            }
        }

        public ResultPropertyCollection Properties { get { return _properties; } }
    }

    public class ResultPropertyCollection
    {
        internal readonly Dictionary<string, ResultPropertyValueCollection> Values =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                ResultPropertyValueCollection values;
                return Values.TryGetValue(name, out values) ? values : new ResultPropertyValueCollection(new List<object>());
            }
        }

        public ICollection PropertyNames { get { return Values.Keys.ToList(); } }
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        readonly List<object> _values;
        internal ResultPropertyValueCollection(List<object> values) { _values = values; }
        public int Count { get { return _values.Count; } }
        public object this[int index] { get { return _values[index]; } }
        public IEnumerator GetEnumerator() { return _values.GetEnumerator(); }
    }
}
