/*
 * Checks the plug-in's calling protocol through the example host: Init, the prefix bytes, error
 * names, a list that is not JSON, and a run of Host.exe in a process of its own.
 */
using System.Text;
using AlviZo;
using Xunit;

public class HostProtocolTests
{
    [Fact]
    public void InitReturnsZeroEveryTime()
    {
        Assert.Equal(0, Host.Init(typeof(ADUtils).Assembly));
        Assert.Equal(0, Host.Init(typeof(ADUtils).Assembly));
    }

    [Fact]
    public void PrefixComesWithItsZeroOrIsCut()
    {
        // With room for 64 bytes the prefix comes back with its terminating zero, while with room
        // for 4 it is cut to its first four bytes and no zero is added.
        Assert.Equal(Encoding.ASCII.GetBytes("ZendeNia_\0"), Host.ReadPrefix(typeof(ADUtils).Assembly, 64));
        Assert.Equal(Encoding.ASCII.GetBytes("Zend"), Host.ReadPrefix(typeof(ADUtils).Assembly, 4));
    }

    [Fact]
    public void ErrorNamesByNumber()
    {
        string name;
        Assert.Equal(0, Plugin.Call("GetErrorName", out name, "3"));
        Assert.Equal("CouldNotVerifyPassword", name);
        // The return code is left unchecked here, as the test covers only that an unknown number
        // falls back to the number itself as the name.
        Plugin.Call("GetErrorName", out name, "42");
        Assert.Equal("42", name);
    }

    [Fact]
    public void ListThatIsNotJsonIsNoFit()
    {
        string wasAFit;
        Assert.Equal(2, Plugin.Call("UserFitsADList", out wasAFit, "<SID=S-1-5-21-1-2-3-1104>", "not json"));
        Assert.Equal("0", wasAFit);
    }

    [Fact]
    public void HostLoadsThePluginsDependenciesFromItsFolder()
    {
        Assert.Equal(new[] { "0", "0" }, Plugin.RunHost("UserFitsADList", "", "[]"));
    }
}
