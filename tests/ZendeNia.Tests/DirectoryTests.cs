using AlviZo;
using Newtonsoft.Json.Linq;
using Xunit;

public class DirectoryTests
{
    [Fact]
    public void DomainControllerIsTheDataFilesOne()
    {
        Assert.Equal("dc1.example.test", Plugin.Output("GetDomainController"));
        Assert.True(ADUtils.DCFound());
        Plugin.InNoDomain(() =>
        {
            string name;
            Assert.Equal(5, Plugin.Call("GetDomainController", out name));
            Assert.False(ADUtils.DCFound());
        });
    }

    [Fact]
    public void SearchGivesExactlyTheMatchingUsers()
    {
        // name is the value of the first RDN, and B* becomes the case-insensitive pattern ^B.*$.
        Assert.Equal(
            "[{\"DN\":\"CN=Bob Brown,OU=Sales,DC=example,DC=test\",\"GUID\":\"<GUID=5ea4d707ffd8e544ad4445b60e463033>\","
            + "\"SID\":\"<SID=S-1-5-21-1004336348-1177238915-682003330-1105>\",\"Name\":\"Bob Brown\",\"NTName\":\"EXAMPLE\\\\bob\",\"Type\":1}]",
            Plugin.Output("PerformSearch", "(&(objectClass=user)(name=B*))"));
    }

    [Fact]
    public void SearchFiltersCombine()
    {
        Assert.Equal(new[] { "Alice Adams", "Carol Clark" }, Plugin.Names(Plugin.Output("PerformSearch", "(|(name=alice*)(sAMAccountName=CAROL))")));
        // The filter item splits at its first '=', so memberOf is matched against the pattern
        // ^CN=Sales Team,.*$.
        Assert.Equal(new[] { "Carol Clark" }, Plugin.Names(Plugin.Output("PerformSearch", "(&(objectClass=user)(!(memberOf=CN=Sales Team,*)))")));
    }

    [Fact]
    public void SearchFindsUnits()
    {
        JArray units = JArray.Parse(Plugin.Output("PerformSearch", "(objectClass=organizationalUnit)"));
        Assert.Equal(new[] { "Sales", "IT" }, Plugin.Names(units.ToString()));
        Assert.All(units, unit => Assert.Equal(3, (int)unit["Type"]));
    }

    [Fact]
    public void FilterThatDoesNotParseFails()
    {
        string found;
        // The & group is never closed, so the parser reaches the end of the string instead of ')'
        // and throws; the call returns 1.
        Assert.Equal(1, Plugin.Call("PerformSearch", out found, "(&(objectClass=user)"));
    }
}
