using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// The module's free functions: path helpers for the backslash-rooted names of found files,
    /// and the release of the native handles the services hold.
    /// </summary>
    internal static unsafe class GlobalMembers
    {
        /// <summary>
        /// The protection driver's realm, opened by the service; null while none is open.
        /// </summary>
        internal static void* realm;

        /// <summary>
        /// The extension with its dot (".jpg"), or "" when the last path component has none.
        /// </summary>
        internal static string getFileExtension(string path)
        {
            if (path == null)
                return null;
            string name = getFileName(path);
            int dot = name.LastIndexOf('.');
            if (dot <= 0 && !(dot == 0 && name.Length > 1))
                return "";
            return name.Substring(dot);
        }

        /// <summary>
        /// The last component of a path that uses \ or / as separator.
        /// </summary>
        internal static string getFileName(string path)
        {
            if (path == null)
                return null;
            int sep = path.LastIndexOfAny(new[] { '\\', '/' });
            return sep < 0 ? path : path.Substring(sep + 1);
        }

        /// <summary>
        /// The folder part of a path: "\a\b\c.txt" gives "\a\b", "\c.txt" gives "\".
        /// </summary>
        internal static string getFilePath(string path)
        {
            if (path == null)
                return null;
            int sep = path.LastIndexOfAny(new[] { '\\', '/' });
            if (sep < 0)
                return "";
            if (sep == 0)
                return path.Substring(0, 1);
            return path.Substring(0, sep);
        }

        /// <summary>
        /// Puts a category folder in front of a backslash-rooted name, with one separator between.
        /// </summary>
        internal static string addPrefix(string prefix, string name)
        {
            if (string.IsNullOrEmpty(prefix))
                return name;
            if (string.IsNullOrEmpty(name))
                return prefix;
            string p = prefix.TrimEnd('\\');
            return name[0] == '\\' ? p + name : p + "\\" + name;
        }

        private static int unnamedCount;

        /// <summary>
        /// The name given to a file whose stored name cannot be made into a path: a numbered name in
        /// a folder of its own, so that two such files never clash.
        /// </summary>
        internal static string fixFilePathAfterError()
        {
            int n = System.Threading.Interlocked.Increment(ref unnamedCount);
            return "\\" + Localizer.LocalizeString("msg0059") + "\\file" + n.ToString("D6");
        }

        private static Encoding _cp866;

        /// <summary>
        /// Reads the string's characters as the bytes of a DOS (code page 866) name, the way FAT
        /// short names are stored, and decodes them again.
        /// </summary>
        internal static string convertToDosString_Win866(string str)
        {
            if (str == null)
                return null;
            if (_cp866 == null)
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                _cp866 = Encoding.GetEncoding(866);
            }
            var bytes = new byte[str.Length];
            for (int i = 0; i < str.Length; i++)
                bytes[i] = (byte)(str[i] & 0xFF);
            return _cp866.GetString(bytes);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Closes the system handle a NativeHandle holds and clears it.
        /// </summary>
        internal static void releaseNativeHandle(ATL.NativeHandle* handle)
        {
            if (handle == null)
                return;
            long h = *(long*)handle;
            *(long*)handle = 0;
            if (h != 0 && h != -1 && OperatingSystem.IsWindows())
                CloseHandle((IntPtr)h);
        }

        /// <summary>
        /// Closes the realm's driver connection: the handle in its first eight bytes.
        /// </summary>
        internal static void close__ddfore_realm(void* r)
        {
            if (r == null)
                return;
            releaseNativeHandle((ATL.NativeHandle*)r);
        }

        /// <summary>
        /// Frees the realm's memory once it is closed.
        /// </summary>
        internal static void shutdown__ddfore_realm(void* r)
        {
            if (r == null)
                return;
            if (r == realm)
                realm = null;
            NativeMemory.Free(r);
        }

        /// <summary>
        /// Gives up the session's hold on its exFAT index and frees it; the caller keeps the result
        /// (null) in place of the pointer.
        /// </summary>
        internal static _exfat_index_t_* disownSafely__exfat_session(_exfat_index_t_* center)
        {
            if (center != null)
                NativeMemory.Free(center);
            return null;
        }
    }

    /// <summary>
    /// Turns the "msgNNNN" keys into the user's language. The host may point LocalizeString at its
    /// own string table; until it does, the keys are looked up in the string resources of the
    /// loaded application (a Strings class with a ResourceManager), and a key with no text stays as
    /// it is.
    /// </summary>
    public static class Localizer
    {
        public static Func<string, string> LocalizeString = LookUp;

        private static ResourceManager[] _managers;
        private static int _searchedAssemblies;

        private static string LookUp(string key)
        {
            if (key == null)
                return null;
            // Searched again whenever more assemblies have been loaded since the last search.
            int loaded = AppDomain.CurrentDomain.GetAssemblies().Length;
            var managers = _managers;
            if (managers == null || (managers.Length == 0 && loaded != _searchedAssemblies))
            {
                _searchedAssemblies = loaded;
                managers = _managers = FindManagers();
            }
            foreach (var rm in managers)
            {
                try
                {
                    string s = rm.GetString(key);
                    if (s != null)
                        return s;
                }
                catch (Exception) { }
            }
            return key;
        }

        private static ResourceManager[] FindManagers()
        {
            var found = new System.Collections.Generic.List<ResourceManager>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = asm.GetName().Name ?? "";
                if (asm.IsDynamic || an.StartsWith("System") || an.StartsWith("Microsoft") || an == typeof(Localizer).Assembly.GetName().Name)
                    continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types)
                {
                    try
                    {
                        if (t.IsNested || t.Namespace == null || !t.Namespace.EndsWith(".Strings"))
                            continue;
                        var prop = t.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        if (prop != null && prop.GetValue(null) is ResourceManager rm)
                            found.Add(rm);
                    }
                    catch (Exception)
                    {
                        // A type whose dependencies cannot be loaded here holds no strings.
                    }
                }
            }
            return found.ToArray();
        }
    }
}
