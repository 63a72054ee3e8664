/*
 * Sets up assembly loading for a library that is called from native code. An init call registers a
 * resolver once, and the resolver loads missing dependencies from the folder that holds this
 * assembly. It also hands the export name prefix to native callers as a NUL-terminated ASCII
 * string.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using System.Text;

namespace AlviZo
{
    public class CSDllBaseClass
    {
        /// <summary>
        /// Exported names are expected to carry this prefix; GetDalrivoDllPrefix hands it out to
        /// native code.
        /// </summary>
        public const string FunctionPrefix = "ZendeNia_";

        protected static object lockForInitialized = new object();
        protected static bool isInitialized = false;
        /// <summary>
        /// The lock and flag keep the resolver from being registered twice when init runs again;
        /// every call returns 0.
        /// </summary>
        public static int DalrivoCSDll_Init()
        {
            lock(lockForInitialized)
            {
                if (isInitialized == false)
                {
                    isInitialized = true;
                    AppDomain currentDomain = AppDomain.CurrentDomain;
                    currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);

                    return 0;
                }
            }
            return 0;
        }

        public static string AssemblyDirectory
        {
            get
            {
                string path = Assembly.GetExecutingAssembly().Location;
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Returns an already loaded assembly with the exact requested full name. Otherwise it
        /// loads the simple name plus ".dll" from AssemblyDirectory as raw bytes, and returns null
        /// if that fails.
        /// </summary>
        private static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            Assembly[] dlls = currentDomain.GetAssemblies();
            foreach (Assembly asm in dlls)
            {
                if (asm.FullName == args.Name)
                    return asm;
            }


            // This handler is called only when the common language runtime tries to bind to the assembly and fails.

            var path = "";

            if (path.Equals(""))
            {
                //Derive the file name from the assembly name.
                int index = args.Name.IndexOf(",");
                String fileName = "";
                // Everything before the first comma is the simple name, so "Name, Culture=neutral"
                // becomes Name.dll.
                if (index > 0)
                    fileName = args.Name.Substring(0, index);
                else
                    fileName = args.Name;

                path = AssemblyDirectory + "\\" + fileName + ".dll";
            }

            //Set the binfolder path + DLL name

            Byte[] assemblyData;
            Assembly loadedAssembly;
            try
            {
                assemblyData = File.ReadAllBytes(path);
                loadedAssembly = Assembly.Load(assemblyData);
            }
            catch
            {
                return null;
            }

            return loadedAssembly;
        }

        /// <summary>
        /// Copies the ASCII prefix plus a terminating zero byte into TargetBuf. The nine-character
        /// prefix needs 10 bytes; with BufSize 4 only "Zend" is copied, with no terminator, and 4
        /// is returned.
        /// </summary>
        public unsafe static int GetDalrivoDllPrefix(char* TargetBuf, int BufSize)
        {
            var prefix = Encoding.ASCII.GetBytes(FunctionPrefix).ToList();
            prefix.Add(0);
            Marshal.Copy(prefix.ToArray(), 0, new IntPtr(TargetBuf), Math.Min(BufSize, prefix.Count));
            return Math.Min(BufSize, prefix.Count);
        }
    }

}
