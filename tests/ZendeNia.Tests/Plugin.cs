using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlviZo;

/// <summary>
/// Reaches the plug-in's functions through the example host's own code: in this process, on the
/// plug-in the tests reference, or in a fresh Host.exe process on the plug-in's own build folder.
/// </summary>
internal static class Plugin
{
    public static readonly Type Class = Host.Start(typeof(ADUtils).Assembly);

    public static int Call(string function, out string output, params string[] args)
    {
        return Host.Call(Class, function, args, out output);
    }

    /// <summary>
    /// Runs Host.exe in a process of its own and returns the lines it printed.
    /// </summary>
    public static string[] RunHost(params string[] args)
    {
        DirectoryInfo output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        string configuration = output.Parent.Name;
        string root = output.Parent.Parent.Parent.Parent.Parent.FullName;
        string host = Path.Combine(root, "examples", "Host", "bin", configuration, "net48", "Host.exe");
        string plugin = Path.Combine(root, "src", "bin", configuration, "net48", "ZendeNia.dll");
        bool mono = Type.GetType("Mono.Runtime") != null;

        ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : host)
        {
            Arguments = string.Join(" ", new[] { mono ? host : null, plugin }.Concat(args).Where(a => a != null).Select(a => "\"" + a + "\"")),
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process process = Process.Start(start))
        {
            string printed = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return printed.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
