using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Example host: does the native Windows host's part. It loads the plug-in, initializes it, reads
/// its export prefix and calls its functions by name with native C strings and output slots.
/// Usage: Host.exe &lt;path of ZendeNia.dll&gt; &lt;function&gt; [arguments...]
/// </summary>
public static class Host
{
    private const BindingFlags Functions = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Host.exe <path of ZendeNia.dll> <function> [arguments...]");
            return 2;
        }

        Type plugin = Start(Assembly.LoadFile(System.IO.Path.GetFullPath(args[0])));
        string output;
        int code = Call(plugin, args[1], args.Skip(2).ToArray(), out output);
        Console.WriteLine(code);
        Console.WriteLine(code == 0 ? output : ErrorName(plugin, code));
        return 0;
    }

    public static string ErrorName(Type plugin, int code)
    {
        string name;
        Call(plugin, "GetErrorName", new[] { code.ToString() }, out name);
        return name;
    }

    private static MethodInfo Exported(Assembly plugin, string name)
    {
        return plugin.GetTypes()
            .Select(t => t.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly))
            .First(m => m != null);
    }

    public static int Init(Assembly plugin)
    {
        return (int)Exported(plugin, "DalrivoCSDll_Init").Invoke(null, null);
    }

    /// <summary>
    /// Hands the plug-in a native buffer of BufSize bytes and returns the bytes it wrote there.
    /// </summary>
    public static unsafe byte[] ReadPrefix(Assembly plugin, int BufSize)
    {
        byte[] buffer = new byte[BufSize];
        fixed (byte* target = buffer)
        {
            int written = (int)Exported(plugin, "GetDalrivoDllPrefix").Invoke(null, new object[] { (IntPtr)target, BufSize });
            Array.Resize(ref buffer, written);
        }
        return buffer;
    }

    /// <summary>
    /// Initializes the plug-in and returns the class whose name plus "_" is its export prefix.
    /// </summary>
    public static Type Start(Assembly plugin)
    {
        Init(plugin);
        string prefix = Encoding.ASCII.GetString(ReadPrefix(plugin, 256)).TrimEnd('\0');
        return plugin.GetTypes().First(t => t.Name + "_" == prefix);
    }

    /// <summary>
    /// Calls a function of the plug-in. Each char* or byte* parameter takes the next argument as
    /// an ANSI C string, int and bool parameters parse it, and an output pointer gets a slot of its
    /// own, filled with all ones so that a value the plug-in did not write shows. Output is the int
    /// written to an int* slot, or on 0 the string written to the slot, which is then released.
    /// </summary>
    public static unsafe int Call(Type plugin, string function, string[] args, out string output)
    {
        MethodInfo method = plugin.GetMethod(function, Functions);
        if (method == null)
            throw new ArgumentException("The plug-in has no function " + function);

        ParameterInfo[] parameters = method.GetParameters();
        object[] values = new object[parameters.Length];
        List<IntPtr> allocated = new List<IntPtr>();
        IntPtr slot = IntPtr.Zero;
        Type slotType = null;
        int next = 0;
        try
        {
            for (int i = 0; i < parameters.Length; ++i)
            {
                Type type = parameters[i].ParameterType;
                if (type == typeof(int))
                    values[i] = int.Parse(args[next++]);
                else if (type == typeof(bool))
                    values[i] = bool.Parse(args[next++]);
                else
                {
                    IntPtr native;
                    if (type == typeof(char*) || type == typeof(byte*))
                        native = Marshal.StringToHGlobalAnsi(args[next++]);
                    else
                    {
                        native = slot = Marshal.AllocHGlobal(IntPtr.Size);
                        Marshal.WriteIntPtr(slot, new IntPtr(-1));
                        slotType = type;
                    }
                    allocated.Add(native);
                    values[i] = native;
                }
            }

            int code = (int)method.Invoke(null, values);
            output = null;
            if (slotType == typeof(int*))
                output = Marshal.ReadInt32(slot).ToString();
            else if (code == 0 && slotType != null)
            {
                IntPtr text = Marshal.ReadIntPtr(slot);
                output = Marshal.PtrToStringAnsi(text);
                plugin.GetMethod("ReleaseBuffer", Functions).Invoke(null, new object[] { text });
            }
            return code;
        }
        finally
        {
            allocated.ForEach(Marshal.FreeHGlobal);
        }
    }
}
