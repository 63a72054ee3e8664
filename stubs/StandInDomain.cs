// Part of the stand-in Windows domain (see README): the domain's data and the lookups that the
// directory, SID and account stand-ins share. It takes the place of Active Directory off Windows.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace System.DirectoryServices
{
    /// <summary>
    /// The domain, read from the data file that the environment variable STANDIN_DOMAIN names
    /// each time it is asked for. Unset, or no such file, means the machine is in no domain.
    /// </summary>
    internal class StandInDomain
    {
        public string NetBIOSName { get; set; }
        public string DomainController { get; set; }
        public string LoggedOnAccount { get; set; }
        public List<StandInEntry> Entries { get; set; }

        /// <summary>
        /// SIDs that the logged-on account's token holds beside its groups here and that map to no
        /// account, such as groups of a domain that cannot be reached. Optional.
        /// </summary>
        public List<string> OtherTokenSids { get; set; }

        /// <summary>
        /// The domain this machine is in, or null in no domain.
        /// </summary>
        public static StandInDomain Current
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("STANDIN_DOMAIN");
                if (String.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;
                return JsonConvert.DeserializeObject<StandInDomain>(File.ReadAllText(path));
            }
        }

        /// <summary>
        /// The domain as the named server answers for it; any other server fails as an unreachable
        /// one does.
        /// </summary>
        public static StandInDomain Connect(string server)
        {
            StandInDomain domain = Current;
            if (domain == null || !String.Equals(server, domain.DomainController, StringComparison.OrdinalIgnoreCase))
                throw new COMException("The server is not operational: " + server);
            return domain;
        }

        /// <summary>
        /// The entry of a distinguished name, "&lt;SID=...&gt;" or "&lt;GUID=...&gt;", or null.
        /// </summary>
        public StandInEntry Find(string name)
        {
            Func<StandInEntry, string> key = e => e.DN;
            if (name.StartsWith("<SID=", StringComparison.OrdinalIgnoreCase))
                key = e => "<SID=" + e.Text("objectSid") + ">";
            else if (name.StartsWith("<GUID=", StringComparison.OrdinalIgnoreCase))
                key = e => "<GUID=" + e.NativeGuid + ">";
            return Entries.FirstOrDefault(e => String.Equals(key(e), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The account of a name, bare or "DOMAIN\name", or null.
        /// </summary>
        public StandInEntry Account(string name)
        {
            if (name.StartsWith(NetBIOSName + "\\", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(NetBIOSName.Length + 1);
            return Entries.FirstOrDefault(e => String.Equals(e.Text("sAMAccountName"), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Every group the entry is in, nested ones included.
        /// </summary>
        public List<StandInEntry> GroupsOf(StandInEntry entry)
        {
            List<StandInEntry> groups = new List<StandInEntry>();
            for (int i = -1; i < groups.Count; ++i)
            {
                foreach (string dn in (i < 0 ? entry : groups[i]).AttributeValues("memberOf"))
                {
                    StandInEntry group = Find(dn);
                    if (group != null && !groups.Contains(group))
                        groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>
        /// Parses an LDAP filter: &amp;, |, !, and attribute=value items, where * in the value is a
        /// wildcard and (attribute=*) asks for presence. A filter that does not parse throws.
        /// </summary>
        public static Func<StandInEntry, bool> ParseFilter(string filter)
        {
            int pos = 0;
            Func<StandInEntry, bool> match = ParseFilter(filter, ref pos);
            if (pos != filter.Length)
                throw Invalid(filter);
            return match;
        }

        private static Func<StandInEntry, bool> ParseFilter(string filter, ref int pos)
        {
            if (At(filter, pos) != '(')
                throw Invalid(filter);
            char op = At(filter, ++pos);
            Func<StandInEntry, bool> match;
            if (op == '&' || op == '|' || op == '!')
            {
                List<Func<StandInEntry, bool>> parts = new List<Func<StandInEntry, bool>>();
                for (++pos; At(filter, pos) == '(';)
                    parts.Add(ParseFilter(filter, ref pos));
                if (parts.Count == 0 || (op == '!' && parts.Count > 1))
                    throw Invalid(filter);
                if (op == '&')
                    match = e => parts.All(p => p(e));
                else if (op == '|')
                    match = e => parts.Any(p => p(e));
                else
                    match = e => !parts[0](e);
            }
            else
            {
                int end = filter.IndexOf(')', pos);
                int equals = filter.IndexOf('=', pos);
                if (end < 0 || equals <= pos || equals > end || filter.IndexOf('(', pos, end - pos) >= 0)
                    throw Invalid(filter);
                string attribute = filter.Substring(pos, equals - pos);
                Regex value = new Regex("^" + String.Join(".*", filter.Substring(equals + 1, end - equals - 1).Split('*').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase);
                match = e => e.AttributeValues(attribute).Any(value.IsMatch);
                pos = end;
            }
            if (At(filter, pos) != ')')
                throw Invalid(filter);
            ++pos;
            return match;
        }

        private static ArgumentException Invalid(string filter)
        {
            return new ArgumentException("The search filter is invalid: " + filter);
        }

        private static char At(string filter, int pos)
        {
            return pos < filter.Length ? filter[pos] : '\0';
        }
    }

    /// <summary>
    /// One directory object of the data file: its attributes by name, without case.
    /// </summary>
    internal class StandInEntry : Dictionary<string, object>
    {
        public StandInEntry() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// A single-valued attribute's text, or null.
        /// </summary>
        public string Text(string attribute)
        {
            object value;
            return TryGetValue(attribute, out value) ? value as string : null;
        }

        public string DN
        {
            get { return Text("distinguishedName"); }
        }

        public string FirstRdn
        {
            get { return DN.Split(',')[0]; }
        }

        /// <summary>
        /// The objectGUID's bytes as 32 hex digits.
        /// </summary>
        public string NativeGuid
        {
            get { return BitConverter.ToString(new Guid(Text("objectGUID")).ToByteArray()).Replace("-", "").ToLowerInvariant(); }
        }

        /// <summary>
        /// An attribute's values as text. name is the value of the first RDN; a password is never
        /// read out.
        /// </summary>
        public IEnumerable<string> AttributeValues(string attribute)
        {
            object value;
            if (attribute.Equals("name", StringComparison.OrdinalIgnoreCase))
                return new[] { FirstRdn.Substring(FirstRdn.IndexOf('=') + 1) };
            if (attribute.Equals("password", StringComparison.OrdinalIgnoreCase) || !TryGetValue(attribute, out value))
                return new string[0];
            return value is string ? new[] { (string)value } : ((IEnumerable<object>)value).Select(v => v.ToString());
        }
    }
}
