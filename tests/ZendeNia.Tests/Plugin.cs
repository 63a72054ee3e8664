using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlviZo;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the plug-in's functions through the example host's own code: in this process, on the
/// plug-in the tests reference, in the stand-in domain of stubs/domain.json; or in a fresh
/// Host.exe process on the plug-in's own build folder, in no domain.
/// </summary>
internal static class Plugin
{
    private static readonly DirectoryInfo BuildFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
    private static readonly string Root = BuildFolder.Parent.Parent.Parent.Parent.Parent.FullName;
    public static readonly Type Class;

    static Plugin()
    {
        Environment.SetEnvironmentVariable("STANDIN_DOMAIN", Path.Combine(Root, "stubs", "domain.json"));
        Class = Host.Start(typeof(ADUtils).Assembly);
    }

    public static int Call(string function, out string output, params string[] args)
    {
        return Host.Call(Class, function, args, out output);
    }

    /// <summary>
    /// The output of a function that must succeed.
    /// </summary>
    public static string Output(string function, params string[] args)
    {
        string output;
        Assert.Equal(0, Call(function, out output, args));
        return output;
    }

    /// <summary>
    /// The names of the objects of a JSON list, in its order.
    /// </summary>
    public static string[] Names(string json)
    {
        return JArray.Parse(json).Select(o => (string)o["Name"]).ToArray();
    }

    /// <summary>
    /// Runs the action on a machine in no domain, with no domain controller found yet.
    /// </summary>
    public static void InNoDomain(Action action)
    {
        InDomain(null, action);
    }

    /// <summary>
    /// Runs the action in the domain of the given data file, or in none for null, with no domain
    /// controller found yet.
    /// </summary>
    public static void InDomain(string file, Action action)
    {
        string domain = Environment.GetEnvironmentVariable("STANDIN_DOMAIN");
        Environment.SetEnvironmentVariable("STANDIN_DOMAIN", file);
        ADUtils.DC = "";
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("STANDIN_DOMAIN", domain);
            ADUtils.DC = "";
        }
    }

    /// <summary>
    /// Runs Host.exe in a process of its own, in no domain, and returns the lines it printed.
    /// </summary>
    public static string[] RunHost(params string[] args)
    {
        string host = Path.Combine(Root, "examples", "Host", "bin", BuildFolder.Parent.Name, "net48", "Host.exe");
        string plugin = Path.Combine(Root, "src", "bin", BuildFolder.Parent.Name, "net48", "ZendeNia.dll");
        bool mono = Type.GetType("Mono.Runtime") != null;

        ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : host)
        {
            Arguments = string.Join(" ", new[] { mono ? host : null, plugin }.Concat(args).Where(a => a != null).Select(a => "\"" + a + "\"")),
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables.Remove("STANDIN_DOMAIN");
        using (Process process = Process.Start(start))
        {
            string printed = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return printed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
