// Part of the stand-in Windows domain (see README): the directory entries and searches of
// System.DirectoryServices that the plug-in calls, answered from the stand-in domain's data.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Subtree = 2,
    }

    /// <summary>
    /// An entry of the path "LDAP://server", "LDAP://server/&lt;SID=...&gt;",
    /// "LDAP://server/&lt;GUID=...&gt;" or "LDAP://server/distinguished name". It binds on first use,
    /// which fails for another server or an object that is not there.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        internal readonly string Server;
        internal readonly string ObjectName;
        private StandInEntry entry;
        private StandInDomain domain;
        private bool tokenGroupsLoaded;

        public DirectoryEntry(string path)
        {
            string rest = path.Substring("LDAP://".Length);
            int slash = rest.IndexOf('/');
            Server = slash < 0 ? rest : rest.Substring(0, slash);
            ObjectName = slash < 0 ? "" : rest.Substring(slash + 1);
        }

        private StandInEntry Entry
        {
            get
            {
                if (entry == null)
                {
                    domain = StandInDomain.Connect(Server);
                    entry = domain.Find(ObjectName);
                    if (entry == null)
                        throw new COMException("There is no such object on the server: " + ObjectName);
                }
                return entry;
            }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        public string NativeGuid
        {
            get { return Entry.NativeGuid; }
        }

        public DirectoryEntry Parent
        {
            get
            {
                return new DirectoryEntry("LDAP://" + Server + "/" + Entry.DN.Substring(Entry.DN.IndexOf(',') + 1));
            }
        }

        /// <summary>
        /// Loads the computed attribute tokenGroups when asked for: the binary SIDs of every group
        /// the entry is in, nested ones included.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            tokenGroupsLoaded |= propertyNames.Contains("tokenGroups");
        }

        internal IEnumerable<object> Values(string attribute)
        {
            StandInEntry bound = Entry;
            if (attribute == "objectSid")
                return bound.AttributeValues(attribute).Select(sid => new SecurityIdentifier(sid).BinaryForm());
            if (attribute == "tokenGroups")
                return tokenGroupsLoaded ? domain.GroupsOf(bound).Select(g => new SecurityIdentifier(g.Text("objectSid")).BinaryForm()) : new byte[0][];
            return bound.AttributeValues(attribute);
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(entry.Values(propertyName).ToList()); }
        }
    }

    public class PropertyValueCollection
    {
        private readonly List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        /// <summary>
        /// null without values, the value itself for one, and an array of them for more.
        /// </summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); }
        }

        public int Count
        {
            get { return values.Count; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }
    }

    /// <summary>
    /// Finds every entry under its root that the LDAP filter matches.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry root;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            root = searchRoot;
        }

        public string Filter { get; set; }

        public SearchScope SearchScope { get; set; }

        public SearchResultCollection FindAll()
        {
            Func<StandInEntry, bool> match = StandInDomain.ParseFilter(Filter);
            return new SearchResultCollection(StandInDomain.Connect(root.Server).Entries
                .Where(e => match(e) && (root.ObjectName == "" || ("," + e.DN).EndsWith("," + root.ObjectName, StringComparison.OrdinalIgnoreCase)))
                .Select(e => new SearchResult(root.Server, e.DN)).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count
        {
            get { return results.Count; }
        }

        public SearchResult this[int index]
        {
            get { return results[index]; }
        }

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly string path;

        internal SearchResult(string server, string dn)
        {
            path = "LDAP://" + server + "/" + dn;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(path);
        }
    }
}
