// Part of the stand-in Windows domain (see README): the accounts of
// System.DirectoryServices.AccountManagement that the plug-in calls, answered through the
// stand-in directory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1,
    }

    /// <summary>
    /// The domain as the named server answers for it; any other server fails as an unreachable
    /// one does.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        internal readonly string Name;

        public PrincipalContext(ContextType contextType, string name)
        {
            StandInDomain.Connect(name);
            Name = name;
        }

        /// <summary>
        /// True only when the account, bare or "DOMAIN\name", exists and the password is its own.
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            StandInEntry account = StandInDomain.Connect(Name).Account(userName);
            return account != null && password != null && account.Text("password") == password;
        }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        internal PrincipalContext Context;
        internal DirectoryEntry Entry;

        public string DistinguishedName
        {
            get { return (string)Entry.Properties["distinguishedName"].Value; }
        }

        public object GetUnderlyingObject()
        {
            return Entry;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        public UserPrincipal(PrincipalContext context)
        {
            Context = context;
        }

        /// <summary>
        /// The logged-on account; throws in no domain.
        /// </summary>
        public static UserPrincipal Current
        {
            get
            {
                StandInDomain domain = StandInDomain.Current;
                PrincipalContext context = new PrincipalContext(ContextType.Domain, domain == null ? "" : domain.DomainController);
                return new UserPrincipal(context) { Entry = new DirectoryEntry("LDAP://" + context.Name + "/<SID=" + WindowsIdentity.GetCurrent().User + ">") };
            }
        }
    }

    /// <summary>
    /// With a UserPrincipal as its template, finds every user account in the domain.
    /// </summary>
    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal template;

        public PrincipalSearcher(Principal queryFilter)
        {
            template = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            using (DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + template.Context.Name)) { Filter = "(objectClass=user)" })
            using (SearchResultCollection found = searcher.FindAll())
            {
                return new PrincipalSearchResult<Principal>(Enumerable.Range(0, found.Count)
                    .Select(i => (Principal)new UserPrincipal(template.Context) { Entry = found[i].GetDirectoryEntry() }).ToList());
            }
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> found;

        internal PrincipalSearchResult(List<T> found)
        {
            this.found = found;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return found.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
