/*
 * Wraps Active Directory lookups for users, groups and organizational units and turns the
 * directory entries into flat ADObject records. A domain controller name is found once, cached in
 * DC, and reused by every lookup whose DCOverride is empty. Lookups either bind a single entry
 * through an LDAP path or search the domain subtree, and each entry is converted by ExtractObject.
 * The two CurrentUser properties share one cached record. Most methods report failure through a
 * bool result, and some also write the exception text to LastError. Results are appended to
 * caller-owned lists, which are never cleared here.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using Newtonsoft.Json;
using System.DirectoryServices;


namespace AlviZo
{
    public class ADUtils
    {
        /// <summary>
        /// Record for one directory object; GUID and SID are stored wrapped as "&lt;GUID=...&gt;"
        /// and "&lt;SID=...&gt;", so they can be appended to an LDAP path as they are.
        /// </summary>
        public class ADObject
        {
            public String DN;
            public String GUID;
            public String SID;
            public String Name;
            public String NTName;
            public ObjectType Type;

            public ADObject()
            {
                Type = ObjectType.Unknown;
            }

            /// <summary>
            /// Two records are equal when they are the same instance, when x has a non-empty GUID
            /// equal to y's, or when x has a non-empty SID equal to y's; for example, records with
            /// different GUIDs but the same SID compare equal, while two records whose GUID and SID
            /// are both empty compare unequal.
            /// </summary>
            public static bool operator ==( ADObject x, ADObject y)
            {
                // If both are null, or both are same instance, return true.
                if (System.Object.ReferenceEquals(x, y))
                {
                    return true;
                }

                // If one is null, but not both, return false.
                if (((object)x == null) || ((object)y == null))
                {
                    return false;
                }

                // Return true if the fields match
                bool erg = (!String.IsNullOrEmpty(x.GUID) && x.GUID == y.GUID);
                erg |= (!String.IsNullOrEmpty(x.SID) && x.SID == y.SID);

                return erg;
            }

            public static bool operator !=(ADObject x, ADObject y)
            {
                return !(x == y);
            }

            /// <summary>
            /// The hash is taken from GUID alone, even though equality can also be decided by SID.
            /// </summary>
            public override int GetHashCode()
            {
                return this.GUID.GetHashCode();
            }

            /// <summary>
            /// A non-ADObject argument makes the cast throw, which returns false; a null argument
            /// casts fine and the null check in == then returns false.
            /// </summary>
            public override bool Equals(object o)
            {
                // may or may not be the same type
                try
                {
                    ADObject obj = (ADObject)o;
                    return (this == obj);
                }
                catch
                {
                    return false;
                }
            }
        }


        public enum ObjectType
        {
            Unknown = 0,
            User = 1,
            Group = 2,
            OU = 3,
        }


        /// <summary>
        /// Holds the exception text from the last failed GetDomainController, GetAllUsers or
        /// PerformSearch call; a later success does not clear it.
        /// </summary>
        public static string LastError
        {
            get;
            private set;
        }

        private static string _DC = "";

        private static readonly System.Object _DCLock = new System.Object();

        /// <summary>
        /// Reads are lazy: while the cached name is empty, each read runs discovery again, so a
        /// failed lookup is retried on the next access instead of being remembered.
        /// </summary>
        public static string DC
        {
            set
            {
                lock (_DCLock)
                {
                    _DC = value;
                }
            }
            get
            {
                lock (_DCLock)
                {
                    // Discovery writes straight into the cache through the out argument; on
                    // failure the cache is set back to "" so callers see the empty-name convention
                    // that means no controller.
                    if ((_DC == "") && !GetDomainController(out _DC))
                    {
                        _DC = "";
                    }
                    return _DC;
                }
            }
        }

        /// <summary>
        /// Shared backing record for CurrentUser and CurrentUserFast, guarded by one lock.
        /// </summary>
        private static ADObject _CurrentUser = new ADObject();

        private static readonly System.Object _CurrentUserLock = new System.Object();

        /// <summary>
        /// Full lookup: while the cached record has no GUID, it binds the process user's entry by
        /// SID on the DC and fills every field through ExtractObject.
        /// </summary>
        public static ADObject CurrentUser
        {
            get
            {
                lock (_CurrentUserLock)
                {
                    if ((_CurrentUser.GUID == null) || (_CurrentUser.GUID == ""))
                    {
                        // Reading DC inside this lock can start domain-controller discovery, so
                        // the first access may be slow.
                        string searchStr = "LDAP://" + DC + "/<SID=" + WindowsIdentity.GetCurrent().User.ToString() + ">";
                        try
                        {
                            using (var entry = new System.DirectoryServices.DirectoryEntry(searchStr))
                            {
                                ExtractObject(ref _CurrentUser, entry);
                            }
                        }
                        catch
                        {
                            // A failed bind leaves an empty record, so the next access tries the
                            // lookup again.
                            _CurrentUser = new ADObject();
                        }
                    }
                    return _CurrentUser;
                }
            }
            private set
            {
                lock (_CurrentUserLock)
                {
                    _CurrentUser = value;
                }
            }
        }

        /// <summary>
        /// Fills only SID, NTName and Type from the process token, without any directory call. DN,
        /// GUID and Name are left as they are, so a later CurrentUser read still performs the LDAP
        /// lookup and overwrites the shared record.
        /// </summary>
        public static ADObject CurrentUserFast
        {
            get
            {
                lock (_CurrentUserLock)
                {
                    if ((_CurrentUser.SID == null) || (_CurrentUser.SID == ""))
                    {
                        _CurrentUser.SID = "<SID=" + WindowsIdentity.GetCurrent().User.ToString() + ">";
                        _CurrentUser.NTName = WindowsIdentity.GetCurrent().Name;
                        
                        _CurrentUser.Type = ObjectType.User;
                    }
                    return _CurrentUser;
                }
            }
            private set
            {
                lock (_CurrentUserLock)
                {
                    _CurrentUser = value;
                }
            }
        }

        public static bool DCFound()
        {
            return (DC != "");
        }

        /// <summary>
        /// Asks the computer's domain for a controller with forced rediscovery, so this bypasses
        /// the DC cache; any exception yields false, an empty name and a LastError entry.
        /// </summary>
        public static bool GetDomainController(out String DCName)
        {
            DCName = "";
            try
            {
                using (System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain())
                {
                    using (System.DirectoryServices.ActiveDirectory.DomainController dc = domain.FindDomainController(System.DirectoryServices.ActiveDirectory.LocatorOptions.ForceRediscovery))
                    {
                        DCName = dc.Name;
                        return true;
                    }
                }
            }
            catch (Exception Ex)
            {
                LastError = Ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the current principal's distinguished name could be read; any
        /// exception gives null and false.
        /// </summary>
        public static bool GetDistinguishedUserName(out String UserName)
        {
            try
            {
                UserName = System.DirectoryServices.AccountManagement.UserPrincipal.Current.DistinguishedName;
            }
            catch
            {
                UserName = null;
            }

            if (UserName != null)
                return true;
            return false;
        }

        /// <summary>
        /// Copies DN, name, GUID, SID, account name and type from an entry. A missing
        /// distinguishedName, name or objectCategory value throws, and the outer catch then swaps
        /// the caller's record for a fresh empty one and returns false.
        /// </summary>
        public static bool ExtractObject(ref ADObject outObject, System.DirectoryServices.DirectoryEntry entry)
        {
            try
            {
                //DistinguishedName = The DN = Distinguished Name of the User in AD
                outObject.DN = entry.Properties["distinguishedName"].Value.ToString();
                //Name = Name of the object in AD
                outObject.Name = entry.Properties["name"].Value.ToString();
                //GUID = GUID of the User in AD
                outObject.GUID = "<GUID=" + entry.NativeGuid + ">";
                //Type is not yet known
                outObject.Type = ObjectType.Unknown;


                //SID = security identifier of the object, NTName = its account name
                SecurityIdentifier sid;
                try
                {
                    // A missing or untranslatable objectSid only clears SID and NTName; the rest
                    // of the record is still filled and the method can still succeed.
                    sid = new SecurityIdentifier((byte[])entry.Properties["objectSid"].Value, 0);

                    outObject.SID = "<SID=" + sid.ToString() + ">";
                    outObject.NTName = sid.Translate(typeof(NTAccount)).ToString();
                }
                catch
                {
                    outObject.SID = null;
                    outObject.NTName = null;
                }

                //Type is stored in entry as string, we only care for a few type
                String typeStr = entry.Properties["objectCategory"].Value.ToString();
                // objectCategory is checked by substring, and the first match wins; any other
                // category leaves Type as Unknown.
                if (typeStr.Contains("CN=Person"))
                {
                    outObject.Type = ObjectType.User;
                }
                else if (typeStr.Contains("CN=Group"))
                {
                    outObject.Type = ObjectType.Group;
                }
                else if (typeStr.Contains("CN=Organizational-Unit"))
                {
                    outObject.Type = ObjectType.OU;
                }

                return true;
            }
            catch
            {
                outObject = new ADObject();
                return false;
            }
        }


        /// <summary>
        /// ObjectName is appended to the LDAP path as given, so it can be a DN or a stored
        /// "&lt;GUID=...&gt;" or "&lt;SID=...&gt;" value. An empty override falls back to DC, and
        /// without either the call fails without touching OutObject.
        /// </summary>
        public static bool GetObject(ref ADObject OutObject, string ObjectName, string DCOverride = "")
        {
            if (DCOverride == "")
                DCOverride = DC;

            if (DCOverride == "")
                return false;

            String DirectoryLDAPPath = "LDAP://" + DCOverride + "/" + ObjectName;

            try
            {
                using (var entry = new System.DirectoryServices.DirectoryEntry(DirectoryLDAPPath))
                {
                    return ExtractObject(ref OutObject, entry);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Binds the user by stored SID and converts its parent container. Exceptions are not
        /// caught here and reach the caller.
        /// </summary>
        public static bool GetOUOfUser(ref ADObject OUOut, ADObject UserObject = null, string DCOverride = "")
        {
            if (DCOverride == "")
                DCOverride = DC;
            if (DCOverride == "")
                return false;

            if (UserObject == null)
                UserObject = CurrentUser;

            if (UserObject == null)
                return false;

            String DirectoryLDAPPath = "LDAP://" + DCOverride + "/" + UserObject.SID;

            using (var entry = new System.DirectoryServices.DirectoryEntry(DirectoryLDAPPath))
            using (var parent = entry.Parent)
            {
                ExtractObject(ref OUOut, parent);
                // The type is forced to OU whatever the parent's objectCategory said, and
                // ExtractObject's result is not checked, so a failed conversion still returns true
                // with an emptied record.
                OUOut.Type = ObjectType.OU;
            }
            return true;
        }

        /// <summary>
        /// Appends every organizationalUnit under the domain root to OUs.
        /// </summary>
        public static bool GetAllOUs(ref List<ADObject> OUs, string DCOverride = "")
        {
            return PerformSearch(ref OUs, "(&(objectClass=organizationalUnit))", DCOverride);
        }

        // A faster variant of getUserGroupsAndOUMembership is to use fastMode that increases speed by not returning the cached group names, but only their SIDs
        public static bool GetGroupMembership(ref List<ADObject> UserGroups, ADObject UserObject = null, string DCOverride = "", bool fastMode = false)
        {
            if (DCOverride == "")
                DCOverride = DC;
            if (DCOverride == "")
                return false;

            // Group entries are gathered here first and then either copied as they are (fast mode)
            // or re-read from the directory.
            List<ADObject> usrGroupSIDs = new List<ADObject>();
            //This is either called with a UserObject or not
            //A UserObject can have been gained from string by function "GetObject(...)"
            if ((UserObject == null) || (UserObject == CurrentUserFast))
            {
                // The token branch is taken when no user is given or the user equals the current
                // user by GUID or SID. Evaluating CurrentUserFast here fills the shared record's
                // SID first. The token's group SIDs are read locally, without a directory call.
                var Grps = WindowsIdentity.GetCurrent().Groups;
                foreach (IdentityReference g in Grps)
                {
                    ADObject groupObj = new ADObject();
                    groupObj.SID = "<SID=" + g.ToString() + ">";
                    // A SID that maps to no account keeps the group with its SID alone.
                    try
                    {
                        groupObj.NTName = g.Translate(typeof(NTAccount)).ToString();
                    }
                    catch (IdentityNotMappedException)
                    {
                    }
                    groupObj.Type = ObjectType.Group;

                    usrGroupSIDs.Add(groupObj);
                }
            }
            else
            {
                try
                {
                    String DirectoryLDAPPath = "LDAP://" + DCOverride + "/" + UserObject.SID;
                    using (var entry = new System.DirectoryServices.DirectoryEntry(DirectoryLDAPPath))
                    {
                        // tokenGroups is a computed attribute that is only returned when requested
                        // explicitly, so it has to be loaded into the cache before it is read.
                        entry.RefreshCache(new string[] { "tokenGroups" });

                        for (int i = 0; i < entry.Properties["tokenGroups"].Count; i++)
                        {
                            SecurityIdentifier groupSid = new SecurityIdentifier((byte[])entry.Properties["tokenGroups"][i], 0);
                            ADObject groupObj = new ADObject();
                            groupObj.SID = "<SID=" + groupSid.ToString() + ">";
                            // This branch stores the account name in Name, while the token branch
                            // uses NTName. A SID that cannot be translated throws into the catch
                            // below and fails the whole call.
                            groupObj.Name = groupSid.Translate(typeof(NTAccount)).ToString();

                            usrGroupSIDs.Add(groupObj);
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }


            //In fastMode, we flunk actually fetching the user group object and thus names, for that we need to search the DC for the SID/a reference
            if (fastMode)
            {
                // Fast mode returns the entries holding only SID and name, without DN or GUID.
                foreach (ADObject x in usrGroupSIDs)
                {
                    UserGroups.Add(x);
                }
                return true;
            }


            foreach (ADObject x in usrGroupSIDs)
            {
                try
                {
                    // Each group is re-read by its SID, and groups whose bind or conversion fails
                    // are skipped silently, so the call still returns true with fewer entries.
                    String DirectoryLDAPPath = "LDAP://" + DCOverride + "/" + x.SID;
                    ADObject tmpObj = new ADObject();
                    using (var entry = new System.DirectoryServices.DirectoryEntry(DirectoryLDAPPath))
                    {
                        if (!ExtractObject(ref tmpObj, entry))
                            continue;
                    }
                    UserGroups.Add(tmpObj);
                }
                catch
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Appends every group object under the domain root to UserGroups.
        /// </summary>
        public static bool GetAllUserGroups(ref List<ADObject> UserGroups, string DCOverride = "")
        {
            return PerformSearch(ref UserGroups, "(&(objectClass=group))", DCOverride);
        }

        /// <summary>
        /// Lists users through AccountManagement rather than a raw LDAP filter; any exception
        /// aborts with false and LastError, but users already appended stay in the list.
        /// </summary>
        public static bool GetAllUsers(ref List<ADObject> Users, string DCOverride = "")
        {
            if (DCOverride == "")
                DCOverride = DC;
            if (DCOverride == "")
                return false;

            try
            {
                using (System.DirectoryServices.AccountManagement.PrincipalContext ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, DCOverride))
                {
                    using (System.DirectoryServices.AccountManagement.UserPrincipal usr = new System.DirectoryServices.AccountManagement.UserPrincipal(ctx))
                    {
                        using (System.DirectoryServices.AccountManagement.PrincipalSearcher searcher = new System.DirectoryServices.AccountManagement.PrincipalSearcher(usr))
                        {
                            using (System.DirectoryServices.AccountManagement.PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> searchResults = searcher.FindAll())
                            {
                                foreach (var x in searchResults)
                                {
                                    using (DirectoryEntry dirEntry = x.GetUnderlyingObject() as DirectoryEntry)
                                    {
                                        // Only Name, GUID, DN and Type are filled; SID and NTName
                                        // stay null for these records.
                                        ADObject usrObj = new ADObject();
                                        usrObj.Name = dirEntry.Properties["name"].Value.ToString();
                                        usrObj.GUID = "<GUID=" + dirEntry.NativeGuid + ">";
                                        usrObj.DN = dirEntry.Properties["distinguishedName"].Value.ToString();
                                        usrObj.Type = ObjectType.User;
                                        Users.Add(usrObj);
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception Ex)
            {
                LastError = Ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Loads the user by the given GUID or SID path string and checks its group list, fetched
        /// in fast mode, for Domain Admins or Enterprise Admins. Any failed lookup returns false.
        /// </summary>
        public static bool IsUserAdmin(string UserGUID)
        {
            if (UserGUID == "")
                return false;

            // Get SIDs of all groups and OUs of that user
            ADObject UserObj = new ADObject();
            if (!GetObject(ref UserObj, UserGUID))
            {
                return false;
            }

            List<ADObject> MemberOf = new List<ADObject>();
            UserObj.Type = ObjectType.User;
            if (!GetGroupMembership(ref MemberOf, UserObj, "", true))
            {
                return false;
            }

            // DN checks cover entries that carry a DN; the Name checks match translated account
            // names such as DOMAIN\Domain Admins by their suffix.
            if (MemberOf.Find(s => s.DN != null && s.DN.Contains("CN=Domain Admins")) != null)
                return true;
            if (MemberOf.Find(s => s.DN != null && s.DN.Contains("CN=Enterprise Admins")) != null)
                return true;
            if (MemberOf.Find(s => s.Name != null && s.Name.EndsWith("\\Domain Admins")) != null)
                return true;
            if (MemberOf.Find(s => s.Name != null && s.Name.EndsWith("\\Enterprise Admins")) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Runs Filter over the whole subtree under the domain root of the chosen DC, converts each
        /// hit and appends only those that convert; the filter string is passed to the searcher
        /// unchanged.
        /// </summary>
        public static bool PerformSearch(ref List<ADObject> Results, string Filter, string DCOverride = "")
        {
            if (DCOverride == "")
                DCOverride = DC;
            if (DCOverride == "")
                return false;

            try
            {
                string searchString = "LDAP://" + DCOverride;

                using (var domainRoot = new System.DirectoryServices.DirectoryEntry(searchString))
                {
                    using (System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(domainRoot))
                    {
                        searcher.Filter = Filter;

                        searcher.SearchScope = SearchScope.Subtree;

                        using (var searchResults = searcher.FindAll())
                        {
                            for (int Count = 0; Count < searchResults.Count; ++Count)
                            {
                                using (var sr = searchResults[Count].GetDirectoryEntry())
                                {
                                    ADObject x = new ADObject();
                                    if (ExtractObject(ref x, sr))
                                        Results.Add(x);
                                }
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception Ex)
            {
                LastError = Ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns a JSON array of all users, then groups, then OUs. It returns "" only when the
        /// user listing fails; group and OU failures just leave those parts out.
        /// </summary>
        public static string GetEverythingAsString()
        {

            List<ADObject> results = new List<ADObject>();
            
            bool erg = GetAllUsers(ref results, "");
            if(!erg)
            {
                return "";
            }

            GetAllUserGroups(ref results);
            GetAllOUs(ref results); 

            return JsonConvert.SerializeObject(results);
        }
        
        /// <summary>
        /// Resolves the user, gathers its groups, the user itself and its OU in fast mode, then
        /// tests them against ADList. Results of GetObject and of the gathering are not checked. An
        /// empty identifier gives false.
        /// </summary>
        public static bool UserFitsADList(string UserGUIDSID, List<ADObject> ADList)
        {
            bool fits = false;
            if(UserGUIDSID != "")
            {
                ADObject usrObject = new ADObject();
                ADUtils.GetObject(ref usrObject, UserGUIDSID);
                List<ADObject> usrStuff = new List<ADObject>();
                getUserGroupsAndOUMembership(ref usrStuff, usrObject, "", true);
                fits = UserFitsADList(usrStuff, ADList);
            }
            return fits;
        }

        /// <summary>
        /// True when any of the user's records equals any ADList entry under ADObject equality,
        /// which is a GUID or SID match; the loop finishes even after a match.
        /// </summary>
        public static bool UserFitsADList(List<ADObject> userStuff, List<ADObject> ADList)
        {
            bool fits = false;
            foreach(ADObject usrObj in userStuff)
            {
                if (ADList.Contains(usrObj))
                {
                    fits = true;
                }
            }

            return fits;
        }

        /// <summary>
        /// The result reflects only the password check. UserObject is filled afterwards by a SID
        /// lookup whose own result is ignored.
        /// </summary>
        public static bool VerifyPasswordAndGetInfo(ref ADObject UserObject, String UserName, String Password, String DCOverride = "")
        {
            if (DCOverride == "")
                DCOverride = DC;
            if (DCOverride == "")
                return false;


            bool success = false;
            using (var ctx = new System.DirectoryServices.AccountManagement.PrincipalContext(System.DirectoryServices.AccountManagement.ContextType.Domain, DCOverride))
            {
                success = ctx.ValidateCredentials(UserName, Password);
            }

            if (success)
            {
                NTAccount ntaccount = new NTAccount(UserName);
                // Converting the account name to a SID is not guarded, so an untranslatable name
                // throws out of this method.
                SecurityIdentifier sid = (SecurityIdentifier)ntaccount.Translate(typeof(SecurityIdentifier));

                //Issue Query to AD Server with SID
                String SidQuery = "<SID=" + sid.ToString() + ">";

                GetObject(ref UserObject, SidQuery, DCOverride);
            }

            return success;
        }

        /// <summary>
        /// Defaults to the current user, fast or full to match fastMode, and requires a SID. The
        /// list ends up holding the groups, then the user, then the user's OU, and any failure
        /// returns false with the groups possibly already appended.
        /// </summary>
        public static bool getUserGroupsAndOUMembership(ref List<ADObject> UserGroupsAndOu, ADObject UserObject = null, string DCOverride = "", bool fastMode = false)
        {
            if (UserObject == null)
            {
                if (fastMode)
                    UserObject = CurrentUserFast;
                else
                    UserObject = CurrentUser;
            }
            if ((UserObject == null) || (UserObject.SID == null))
                return false;

            if (!GetGroupMembership(ref UserGroupsAndOu, UserObject, DCOverride, fastMode))
                return false;

            ADObject ouObj = new ADObject();
            if (!GetOUOfUser(ref ouObj, UserObject, DCOverride))
                return false;

            UserGroupsAndOu.Add(UserObject);
            UserGroupsAndOu.Add(ouObj);

            return true;
        }

    }
}
