using System;
using System.IO;
using System.Linq;
using AlviZo;
using Newtonsoft.Json.Linq;
using Xunit;

public class LoggedOnUserTests
{
    /// <summary>
    /// Each account's SID below is this prefix plus the account's relative id, such as 1104 for the
    /// logged-on user.
    /// </summary>
    private const string Domain = "S-1-5-21-1004336348-1177238915-682003330-";

    [Fact]
    public void CurrentUserIsTheLoggedOnOne()
    {
        Assert.Equal(
            "{\"DN\":\"CN=Alice Adams,OU=Sales,DC=example,DC=test\",\"GUID\":\"<GUID=a404d50144f8f3438700da79b1aa24fa>\","
            + "\"SID\":\"<SID=" + Domain + "1104>\",\"Name\":\"Alice Adams\",\"NTName\":\"EXAMPLE\\\\alice\",\"Type\":1}",
            Plugin.Output("GetCurrentUser"));
        string dn;
        Assert.True(ADUtils.GetDistinguishedUserName(out dn));
        Assert.Equal("CN=Alice Adams,OU=Sales,DC=example,DC=test", dn);
        Assert.Equal(new[] { "4", "NotLoggedInToAD" }, Plugin.RunHost("GetCurrentUser"));
        // InNoDomain also clears the cached domain controller, so the lookup is made afresh,
        // fails, and leaves dn null.
        Plugin.InNoDomain(() =>
        {
            Assert.False(ADUtils.GetDistinguishedUserName(out dn));
            Assert.Null(dn);
        });
    }

    [Fact]
    public void MembershipGivesGroupsThenUserThenUnit()
    {
        // An empty user means the logged-on one; with false the list holds the groups, then the
        // user, then its unit, which has Type 3.
        JArray membership = JArray.Parse(Plugin.Output("GetUserGroupsAndOUMembership", "", "false"));
        Assert.Equal(new[] { "Sales Team", "Printer Users", "Alice Adams", "Sales" }, Plugin.Names(membership.ToString()));
        Assert.Equal("CN=Printer Users,CN=Users,DC=example,DC=test", (string)membership[1]["DN"]);
        Assert.Equal(3, (int)membership[3]["Type"]);

        // With true the groups carry NT names and SIDs but no DN.
        JArray fast = JArray.Parse(Plugin.Output("GetUserGroupsAndOUMembership", "", "true"));
        Assert.Equal(new[] { "EXAMPLE\\Sales Team", "EXAMPLE\\Printer Users" }, fast.Take(2).Select(g => (string)g["NTName"]));
        Assert.Equal("<SID=" + Domain + "1108>", (string)fast[1]["SID"]);
        Assert.Null((string)fast[1]["DN"]);

        // A token SID that maps to no account, such as a group of a domain that cannot be reached.
        string other = Path.GetTempFileName();
        JObject data = JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("STANDIN_DOMAIN")));
        data["OtherTokenSids"] = new JArray("S-1-5-21-9-9-9-1000");
        File.WriteAllText(other, data.ToString());
        Plugin.InDomain(other, () =>
        {
            // In the fast list the SID that maps to no account comes third with no NT name, while
            // the full list stays as before.
            JArray withOther = JArray.Parse(Plugin.Output("GetUserGroupsAndOUMembership", "", "true"));
            Assert.Equal("<SID=S-1-5-21-9-9-9-1000>", (string)withOther[2]["SID"]);
            Assert.Null((string)withOther[2]["NTName"]);
            Assert.Equal(new[] { "Sales Team", "Printer Users", "Alice Adams", "Sales" },
                Plugin.Names(Plugin.Output("GetUserGroupsAndOUMembership", "", "false")));
        });
        File.Delete(other);

        Assert.Equal(new[] { "Domain Admins", "Carol Clark", "IT" },
            Plugin.Names(Plugin.Output("GetUserGroupsAndOUMembership", "<SID=" + Domain + "1106>", "false")));
        string unknown;
        // A SID that matches no account gives return code 6.
        Assert.Equal(6, Plugin.Call("GetUserGroupsAndOUMembership", out unknown, "<SID=" + Domain + "9999>", "false"));
    }

    [Fact]
    public void UserFitsWhenANestedGroupIsListed()
    {
        string bob = "<SID=" + Domain + "1105>";
        // Bob fits a list that holds only Printer Users, which he reaches through a nested group,
        // but not a list of IT and Domain Admins.
        Assert.Equal("1", Plugin.Output("UserFitsADList", bob, Plugin.Output("PerformSearch", "(name=Printer Users)")));
        Assert.Equal("0", Plugin.Output("UserFitsADList", bob, Plugin.Output("PerformSearch", "(|(name=IT)(name=Domain Admins))")));
    }

    [Fact]
    public void AdminIsAMemberOfDomainAdmins()
    {
        JArray users = JArray.Parse(Plugin.Output("PerformSearch", "(|(sAMAccountName=carol)(sAMAccountName=bob))"));
        Assert.True(ADUtils.IsUserAdmin((string)users.Single(u => (string)u["Name"] == "Carol Clark")["GUID"]));
        Assert.False(ADUtils.IsUserAdmin((string)users.Single(u => (string)u["Name"] == "Bob Brown")["GUID"]));
        // The check takes a GUID string as found in search results, and an empty one is not an
        // admin.
        Assert.False(ADUtils.IsUserAdmin(""));
    }
}
