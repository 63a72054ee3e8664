using System.Linq;
using AlviZo;
using Newtonsoft.Json.Linq;
using Xunit;

public class AccountTests
{
    [Fact]
    public void AllObjectsAreUsersThenGroupsThenUnits()
    {
        string all = Plugin.Output("GetAllADObjects");
        Assert.Equal(new[] { "Alice Adams", "Bob Brown", "Carol Clark", "Domain Admins", "Sales Team", "Printer Users", "Sales", "IT" }, Plugin.Names(all));
        // Type 1 marks users, 2 groups and 3 units, so the eight objects come in that order.
        Assert.Equal(new[] { 1, 1, 1, 2, 2, 2, 3, 3 }, JArray.Parse(all).Select(o => (int)o["Type"]));
        Assert.Equal("<GUID=a404d50144f8f3438700da79b1aa24fa>", (string)JArray.Parse(all)[0]["GUID"]);
        Assert.Equal(all, ADUtils.GetEverythingAsString());
        Plugin.InNoDomain(() =>
        {
            string none;
            // With no domain, the listing is expected to fail with code 1, and the direct call to
            // return an empty string.
            Assert.Equal(1, Plugin.Call("GetAllADObjects", out none));
            Assert.Equal("", ADUtils.GetEverythingAsString());
        });
    }

    [Fact]
    public void SignInTakesOnlyTheUsersOwnPassword()
    {
        JObject bob = JObject.Parse(Plugin.Output("VerifyPasswordAndGetUser", "bob", "Bob-pw-2"));
        Assert.Equal("CN=Bob Brown,OU=Sales,DC=example,DC=test", (string)bob["DN"]);
        Assert.Equal("<SID=S-1-5-21-1004336348-1177238915-682003330-1105>", (string)bob["SID"]);
        Assert.Equal("EXAMPLE\\bob", (string)bob["NTName"]);
        string user;
        // Another account's password gives code 3, and so does a name that no account in the
        // directory has.
        Assert.Equal(3, Plugin.Call("VerifyPasswordAndGetUser", out user, "bob", "Alice-pw-1"));
        Assert.Equal(3, Plugin.Call("VerifyPasswordAndGetUser", out user, "dave", "Bob-pw-2"));
    }
}
