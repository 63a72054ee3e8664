// Part of the stand-in Windows domain (see README): the Windows logon of System.Security.Principal,
// for the logged-on account that the stand-in domain's data names. It takes the place of
// mscorlib's type in the plug-in.
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace System.Security.Principal
{
    /// <summary>
    /// In no domain the logon is a local account that the directory does not know: the machine's
    /// user, with a local SID and no groups.
    /// </summary>
    public class WindowsIdentity
    {
        private readonly StandInDomain domain = StandInDomain.Current;

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        private StandInEntry Account
        {
            get { return domain.Account(domain.LoggedOnAccount); }
        }

        public string Name
        {
            get { return domain == null ? Environment.MachineName + "\\" + Environment.UserName : domain.NetBIOSName + "\\" + domain.LoggedOnAccount; }
        }

        public SecurityIdentifier User
        {
            get { return new SecurityIdentifier(domain == null ? "S-1-5-21-1-1-1-1001" : Account.Text("objectSid")); }
        }

        /// <summary>
        /// The account's groups, nested ones included, then the domain's other token SIDs.
        /// </summary>
        public List<IdentityReference> Groups
        {
            get
            {
                return domain == null ? new List<IdentityReference>()
                    : domain.GroupsOf(Account).Select(g => g.Text("objectSid")).Concat(domain.OtherTokenSids ?? new List<string>())
                        .Select(sid => (IdentityReference)new SecurityIdentifier(sid)).ToList();
            }
        }
    }
}
