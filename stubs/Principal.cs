// Part of the stand-in Windows domain (see README): the SIDs and account names of
// System.Security.Principal, translated through the stand-in domain's directory. They take the
// place of mscorlib's types in the plug-in.
using System.DirectoryServices;
using System.Linq;

namespace System.Security.Principal
{
    public abstract class IdentityReference
    {
        /// <summary>
        /// A SID to the NTAccount "DOMAIN\sAMAccountName", or an account name to its SID. One that
        /// the directory does not know throws IdentityNotMappedException.
        /// </summary>
        public IdentityReference Translate(Type targetType)
        {
            StandInDomain domain = StandInDomain.Current;
            StandInEntry account = domain == null ? null : Find(domain);
            if (account == null || account.Text("objectSid") == null)
                throw new IdentityNotMappedException("No account maps to " + this);
            if (targetType == typeof(NTAccount))
                return new NTAccount(domain.NetBIOSName + "\\" + account.Text("sAMAccountName"));
            return new SecurityIdentifier(account.Text("objectSid"));
        }

        internal abstract StandInEntry Find(StandInDomain domain);
    }

    public class SecurityIdentifier : IdentityReference
    {
        private readonly string value;

        public SecurityIdentifier(string sddlForm)
        {
            value = sddlForm;
        }

        /// <summary>
        /// Reads the binary form: revision, count of sub-authorities, a 48-bit big-endian
        /// authority, then the sub-authorities as 32-bit little-endian numbers.
        /// </summary>
        public SecurityIdentifier(byte[] binaryForm, int offset)
        {
            long authority = 0;
            for (int i = 2; i < 8; ++i)
                authority = (authority << 8) | binaryForm[offset + i];
            value = "S-" + binaryForm[offset] + "-" + authority + String.Concat(Enumerable.Range(0, binaryForm[offset + 1])
                .Select(i => "-" + BitConverter.ToUInt32(binaryForm, offset + 8 + 4 * i)));
        }

        internal byte[] BinaryForm()
        {
            string[] parts = value.Split('-');
            long authority = long.Parse(parts[2]);
            return new[] { byte.Parse(parts[1]), (byte)(parts.Length - 3) }
                .Concat(Enumerable.Range(2, 6).Select(i => (byte)(authority >> (8 * (7 - i)))))
                .Concat(parts.Skip(3).SelectMany(p => BitConverter.GetBytes(uint.Parse(p)))).ToArray();
        }

        internal override StandInEntry Find(StandInDomain domain)
        {
            return domain.Find("<SID=" + value + ">");
        }

        public override string ToString()
        {
            return value;
        }
    }

    public class NTAccount : IdentityReference
    {
        private readonly string name;

        public NTAccount(string name)
        {
            this.name = name;
        }

        internal override StandInEntry Find(StandInDomain domain)
        {
            return domain.Account(name);
        }

        public override string ToString()
        {
            return name;
        }
    }
}
