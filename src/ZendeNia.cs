/*
 * Native-facing entry points that call the directory helpers and return ZendeNiaErrors codes as
 * int. Text results are JSON or plain strings in ANSI memory allocated with StringToHGlobalAnsi
 * and written through an output pointer, which the caller must later pass to ReleaseBuffer. On
 * error paths the output pointer is left unwritten. Input strings arrive as ANSI C strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Principal;
using System.DirectoryServices;
using Newtonsoft.Json;
using AlviZo;




internal class ZendeNia : CSDllBaseClass
{
    /// <summary>
    /// Numeric codes returned to native callers; GetErrorName maps a code back to its member name.
    /// </summary>
    public enum ZendeNiaErrors
    {
        /// <summary>
        /// No Error occured as of now
        /// </summary>
        NoError = 0,

        /// <summary>
        /// A call to GetAllADObjects failed to get users, user groups and organizational units in one go
        /// </summary>
        CouldNotFetchADObjects = 1,

        /// <summary>
        /// Could not successfully convert received Json ADObject list
        /// </summary>
        CouldNotParseJson = 2,

        /// <summary>
        /// Could not successfully perform verify password and get User given password match
        /// </summary>
        CouldNotVerifyPassword = 3,

        /// <summary>
        /// Not Logged in to Active Directory
        /// </summary>
        NotLoggedInToAD = 4,

        /// <summary>
        /// Could not fetch domain controller
        /// </summary>
        CouldNotFetchDomainController = 5,

        /// <summary>
        /// Error while fetching group membership and OU
        /// </summary>
        CouldNotFetchGroupAndOUMembership = 6
    };
        /// <summary>
        /// Group and OU failures are ignored, so success can carry only the users.
        /// </summary>
        private static unsafe int GetAllADObjects(byte** OutputPointer)
    {
        //Collect users, user groups and OUs and hand them out as a Json list
        List<ADUtils.ADObject> results = new List<ADUtils.ADObject>();

        bool erg = ADUtils.GetAllUsers(ref results);
        if(!erg)
        {
            return (int)ZendeNiaErrors.CouldNotFetchADObjects;
        }

        ADUtils.GetAllUserGroups(ref results);
        ADUtils.GetAllOUs(ref results);

        // The JSON buffer is allocated in unmanaged memory and must be released with
        // ReleaseBuffer.
        string JsonString = JsonConvert.SerializeObject(results);
        *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(JsonString);

        return (int)ZendeNiaErrors.NoError;
    }

    /// <summary>
    /// Frees a buffer handed out by any method here.
    /// </summary>
    private static unsafe int ReleaseBuffer(void* ToBeReleased)
    {
        Marshal.FreeHGlobal((IntPtr)ToBeReleased);
        return (int)ZendeNiaErrors.NoError;
    }


    /// <summary>
    /// WasAFit is cleared first, so any failure leaves 0. Every exception, not only a JSON error,
    /// is reported as CouldNotParseJson.
    /// </summary>
    private static unsafe int UserFitsADList(int *WasAFit, char* UserGUID_cstr, char* ADList_cstr)
    {
        *WasAFit = 0;

        string UserGUID = Marshal.PtrToStringAnsi(new IntPtr(UserGUID_cstr));
        String ADList = Marshal.PtrToStringAnsi(new IntPtr(ADList_cstr));

        try
        {
            List<ADUtils.ADObject> ADObjectList = JsonConvert.DeserializeObject<List<ADUtils.ADObject>>(ADList);

            *WasAFit = ADUtils.UserFitsADList(UserGUID, ADObjectList) ? 1 : 0;

            return (int)ZendeNiaErrors.NoError;
        }
        catch
        {
            return (int)ZendeNiaErrors.CouldNotParseJson;
        }

    }

    /// <summary>
    /// A number with no matching member is formatted as its digits.
    /// </summary>
    private static unsafe int GetErrorName(byte** OutputPointer, int ErrorNumber)
    {
        string errorName = "" + (ZendeNiaErrors)ErrorNumber;
        *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(errorName);
        return (int)ZendeNiaErrors.NoError;
    }

    /// <summary>
    /// On success, writes the matched user record as JSON; a valid password with a failed lookup
    /// still yields a JSON record, possibly empty.
    /// </summary>
    private static unsafe int VerifyPasswordAndGetUser(char** OutputPointer, char* lpsUserName, char* lpsPassword)
    {
        String UserName = Marshal.PtrToStringAnsi(new IntPtr(lpsUserName));
        String Password = Marshal.PtrToStringAnsi(new IntPtr(lpsPassword));

        ADUtils.ADObject UserObject = new ADUtils.ADObject();
        bool success = ADUtils.VerifyPasswordAndGetInfo(ref UserObject, UserName, Password);

        if (success)
        {
            string JsonString = JsonConvert.SerializeObject(UserObject);
            *OutputPointer = (char*)Marshal.StringToHGlobalAnsi(JsonString);
            return (int)ZendeNiaErrors.NoError;
        }

        return (int)ZendeNiaErrors.CouldNotVerifyPassword;
    }

    /// <summary>
    /// Reading CurrentUser runs the directory lookup on first use; an empty GUID means the lookup
    /// failed.
    /// </summary>
    private static unsafe int GetCurrentUser(byte** OutputPointer)
    {
        if((ADUtils.CurrentUser.GUID == null) || (ADUtils.CurrentUser.GUID == ""))
        {
            return (int)ZendeNiaErrors.NotLoggedInToAD;
        }

        string JsonString = JsonConvert.SerializeObject(ADUtils.CurrentUser);
        *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(JsonString);
        return (int)ZendeNiaErrors.NoError;
    }

    /// <summary>
    /// Runs fresh discovery rather than using the cached DC.
    /// </summary>
    private static unsafe int GetDomainController(byte** OutputPointer)
    {
        String DCName;
        if (ADUtils.GetDomainController(out DCName))
        {
            *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(DCName);
            return (int)ZendeNiaErrors.NoError;
        }

        return (int)ZendeNiaErrors.CouldNotFetchDomainController;
    }
    /// <summary>
    /// The filter text is passed to the LDAP search unchanged.
    /// </summary>
    private static unsafe int PerformSearch(byte** OutputPointer, char* lpsFilter)
    {
        //Run the given LDAP filter and hand out the results as a Json list
        List<ADUtils.ADObject> results = new List<ADUtils.ADObject>();
        String SearchTerm = Marshal.PtrToStringAnsi(new IntPtr(lpsFilter));

        bool erg = ADUtils.PerformSearch(ref results, SearchTerm);
        if (!erg)
        {
            return (int)ZendeNiaErrors.CouldNotFetchADObjects;
        }

        string JsonString = JsonConvert.SerializeObject(results);
        *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(JsonString);

        return (int)ZendeNiaErrors.NoError;
    }

    /// <summary>
    /// An empty identifier leaves UserObject null so the helper uses the current user; a lookup
    /// failure for a given identifier is not checked before gathering.
    /// </summary>
    private static unsafe int GetUserGroupsAndOUMembership(byte** OutputPointer, char* lpsUserGuidSid, bool fastMode)
    {
        try
        {
            string UserGuidSid = Marshal.PtrToStringAnsi(new IntPtr(lpsUserGuidSid));
            ADUtils.ADObject UserObject = null;
            if (!UserGuidSid.Equals(""))
            {
                UserObject = new ADUtils.ADObject();
                ADUtils.GetObject(ref UserObject, UserGuidSid);
            }

            //In case a fastMode is desired
            List<ADUtils.ADObject> userGroupsAndOu = new List<ADUtils.ADObject>();
            bool erg = ADUtils.getUserGroupsAndOUMembership(ref userGroupsAndOu, UserObject, "", fastMode);
            if (!erg)
            {
                return (int)ZendeNiaErrors.CouldNotFetchGroupAndOUMembership;
            } 

            string JsonString = JsonConvert.SerializeObject(userGroupsAndOu);
            *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(JsonString);

            return (int)ZendeNiaErrors.NoError;
        }
        catch (Exception)
        {
            return (int)ZendeNiaErrors.CouldNotFetchGroupAndOUMembership;
        }
    }
}
