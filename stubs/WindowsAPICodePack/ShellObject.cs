// Stand-in for the Windows API Code Pack's shell property read (Microsoft.WindowsAPICodePack.Shell):
// ShellObject.FromParsingName(path).Properties.GetProperty(canonicalName) as ShellProperty<T> -> Value.
// Own code over the Windows shell's property system (shell32 SHGetPropertyStoreFromParsingName,
// propsys PSGetPropertyKeyFromName/PSGetPropertyDescription), which is the host here: the value's
// type comes from the property's description and its value from the item's property store.
using System;
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>A shell item named by a parsing name (a path such as "C:\" or a shell name).</summary>
    public class ShellObject : IDisposable
    {
        public string ParsingName { get; }

        private ShellObjectProperties properties;

        private ShellObject(string parsingName)
        {
            ParsingName = parsingName;
        }

        /// <summary>Opens the item; throws ArgumentException when the shell does not know the name.</summary>
        public static ShellObject FromParsingName(string parsingName)
        {
            if (string.IsNullOrEmpty(parsingName))
                throw new ArgumentNullException(nameof(parsingName));
            var item = new ShellObject(parsingName);
            // The store is opened once here so that an unknown name fails at once, as the caller
            // expects from a parse.
            ShellNative.OpenStore(parsingName).Dispose();
            return item;
        }

        public ShellObjectProperties Properties => properties ??= new ShellObjectProperties(this);

        public void Dispose()
        {
        }
    }

    /// <summary>The property set of one shell item.</summary>
    public class ShellObjectProperties
    {
        private readonly ShellObject owner;

        internal ShellObjectProperties(ShellObject owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Reads the property by its canonical name ("System.Volume.BitLockerProtection"). The
        /// result is a ShellProperty&lt;T&gt; whose T follows the property's declared type
        /// (VT_I4 → int?, VT_UI4 → uint?, VT_LPWSTR → string, ...). Throws ArgumentException
        /// when the name is unknown to the property system.
        /// </summary>
        public IShellProperty GetProperty(string canonicalName)
        {
            if (string.IsNullOrEmpty(canonicalName))
                throw new ArgumentNullException(nameof(canonicalName));

            int hr = ShellNative.PSGetPropertyKeyFromName(canonicalName, out PropertyKey key);
            if (hr < 0)
                throw new ArgumentException("Unknown shell property: " + canonicalName, nameof(canonicalName), Marshal.GetExceptionForHR(hr));

            ushort declared = ShellNative.DeclaredType(ref key);
            using (var store = ShellNative.OpenStore(owner.ParsingName))
            {
                var value = new PropVariant();
                try
                {
                    hr = store.Store.GetValue(ref key, out value);
                    if (hr < 0)
                        Marshal.ThrowExceptionForHR(hr);
                    return ShellNative.MakeProperty(canonicalName, key, declared, ref value);
                }
                finally
                {
                    ShellNative.PropVariantClear(ref value);
                }
            }
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
    /// <summary>The key of a shell property: a format id and a property id.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct PropertyKey
    {
        public Guid FormatId;
        public int PropertyId;

        public override string ToString() => FormatId.ToString("B") + " " + PropertyId;
    }

    public interface IShellProperty
    {
        string CanonicalName { get; }
        PropertyKey PropertyKey { get; }
        object ValueAsObject { get; }
        Type ValueType { get; }
    }

    /// <summary>A read shell property with its typed value (null when the item has none).</summary>
    public class ShellProperty<T> : IShellProperty
    {
        internal ShellProperty(string canonicalName, PropertyKey key, T value)
        {
            CanonicalName = canonicalName;
            PropertyKey = key;
            Value = value;
        }

        public string CanonicalName { get; }
        public PropertyKey PropertyKey { get; }
        public T Value { get; }
        public object ValueAsObject => Value;
        public Type ValueType => typeof(T);
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct PropVariant
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public IntPtr pointer;
        [FieldOffset(8)] public sbyte i1;
        [FieldOffset(8)] public byte ui1;
        [FieldOffset(8)] public short i2;
        [FieldOffset(8)] public ushort ui2;
        [FieldOffset(8)] public int i4;
        [FieldOffset(8)] public uint ui4;
        [FieldOffset(8)] public long i8;
        [FieldOffset(8)] public ulong ui8;
        [FieldOffset(8)] public float r4;
        [FieldOffset(8)] public double r8;
        // Keeps the struct as large as the native PROPVARIANT (a pointer and a count after vt).
        [FieldOffset(16)] public IntPtr padding;
    }

    [ComImport, Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyStore
    {
        [PreserveSig] int GetCount(out uint count);
        [PreserveSig] int GetAt(uint index, out PropertyKey key);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant value);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant value);
        [PreserveSig] int Commit();
    }

    [ComImport, Guid("6F79D558-3E96-4549-A1D1-7D75D2288814"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyDescription
    {
        [PreserveSig] int GetPropertyKey(out PropertyKey key);
        [PreserveSig] int GetCanonicalName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        [PreserveSig] int GetPropertyType(out ushort vartype);
    }

    internal sealed class StoreHandle : IDisposable
    {
        public IPropertyStore Store { get; private set; }

        public StoreHandle(IPropertyStore store)
        {
            Store = store;
        }

        public void Dispose()
        {
            if (Store != null)
            {
                Marshal.ReleaseComObject(Store);
                Store = null;
            }
        }
    }

    internal static class ShellNative
    {
        private const ushort VT_EMPTY = 0, VT_NULL = 1, VT_I2 = 2, VT_I4 = 3, VT_R4 = 4, VT_R8 = 5,
            VT_BSTR = 8, VT_BOOL = 11, VT_I1 = 16, VT_UI1 = 17, VT_UI2 = 18, VT_UI4 = 19, VT_I8 = 20,
            VT_UI8 = 21, VT_INT = 22, VT_UINT = 23, VT_LPSTR = 30, VT_LPWSTR = 31, VT_FILETIME = 64;

        private const int GPS_DEFAULT = 0;
        private static readonly Guid IID_IPropertyStore = typeof(IPropertyStore).GUID;
        private static readonly Guid IID_IPropertyDescription = typeof(IPropertyDescription).GUID;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetPropertyStoreFromParsingName(string pszPath, IntPtr pbc, int flags,
            [In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);

        [DllImport("propsys.dll", CharSet = CharSet.Unicode)]
        internal static extern int PSGetPropertyKeyFromName(string pszName, out PropertyKey key);

        [DllImport("propsys.dll")]
        private static extern int PSGetPropertyDescription(ref PropertyKey key, [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IPropertyDescription description);

        [DllImport("ole32.dll")]
        internal static extern int PropVariantClear(ref PropVariant value);

        internal static StoreHandle OpenStore(string parsingName)
        {
            Guid iid = IID_IPropertyStore;
            int hr = SHGetPropertyStoreFromParsingName(parsingName, IntPtr.Zero, GPS_DEFAULT, ref iid, out IPropertyStore store);
            if (hr < 0 || store == null)
                throw new ArgumentException("The shell does not know " + parsingName, nameof(parsingName), Marshal.GetExceptionForHR(hr));
            return new StoreHandle(store);
        }

        /// <summary>The VARTYPE that the property system declares for the key (VT_EMPTY if none).</summary>
        internal static ushort DeclaredType(ref PropertyKey key)
        {
            Guid iid = IID_IPropertyDescription;
            if (PSGetPropertyDescription(ref key, ref iid, out IPropertyDescription description) < 0 || description == null)
                return VT_EMPTY;
            try
            {
                return description.GetPropertyType(out ushort vt) < 0 ? VT_EMPTY : vt;
            }
            finally
            {
                Marshal.ReleaseComObject(description);
            }
        }

        internal static IShellProperty MakeProperty(string name, PropertyKey key, ushort declared, ref PropVariant v)
        {
            bool has = v.vt != VT_EMPTY && v.vt != VT_NULL;
            ushort type = declared != VT_EMPTY ? declared : v.vt;
            switch (type)
            {
                case VT_I1: return new ShellProperty<sbyte?>(name, key, has ? (sbyte?)(sbyte)Integer(ref v) : null);
                case VT_UI1: return new ShellProperty<byte?>(name, key, has ? (byte?)(byte)Integer(ref v) : null);
                case VT_I2: return new ShellProperty<short?>(name, key, has ? (short?)(short)Integer(ref v) : null);
                case VT_UI2: return new ShellProperty<ushort?>(name, key, has ? (ushort?)(ushort)Integer(ref v) : null);
                case VT_I4:
                case VT_INT: return new ShellProperty<int?>(name, key, has ? (int?)(int)Integer(ref v) : null);
                case VT_UI4:
                case VT_UINT: return new ShellProperty<uint?>(name, key, has ? (uint?)(uint)Integer(ref v) : null);
                case VT_I8: return new ShellProperty<long?>(name, key, has ? (long?)Integer(ref v) : null);
                case VT_UI8: return new ShellProperty<ulong?>(name, key, has ? (ulong?)(ulong)Integer(ref v) : null);
                case VT_R4:
                case VT_R8: return new ShellProperty<double?>(name, key, has ? (double?)(v.vt == VT_R4 ? v.r4 : v.r8) : null);
                case VT_BOOL: return new ShellProperty<bool?>(name, key, has ? (bool?)(Integer(ref v) != 0) : null);
                case VT_FILETIME: return new ShellProperty<DateTime?>(name, key, has && v.vt == VT_FILETIME ? (DateTime?)DateTime.FromFileTime(v.i8) : null);
                case VT_LPWSTR:
                case VT_BSTR:
                case VT_LPSTR: return new ShellProperty<string>(name, key, has ? Text(ref v) : null);
                default: return new ShellProperty<object>(name, key, has ? Text(ref v) : null);
            }
        }

        private static long Integer(ref PropVariant v)
        {
            switch (v.vt)
            {
                case VT_I1: return v.i1;
                case VT_UI1: return v.ui1;
                case VT_I2:
                case VT_BOOL: return v.i2;
                case VT_UI2: return v.ui2;
                case VT_I4:
                case VT_INT: return v.i4;
                case VT_UI4:
                case VT_UINT: return v.ui4;
                case VT_I8:
                case VT_UI8: return v.i8;
                case VT_R4: return (long)v.r4;
                case VT_R8: return (long)v.r8;
                case VT_LPWSTR:
                case VT_BSTR:
                case VT_LPSTR:
                    return long.TryParse(Text(ref v), out long r) ? r : 0;
                default: return 0;
            }
        }

        private static string Text(ref PropVariant v)
        {
            switch (v.vt)
            {
                case VT_LPWSTR: return Marshal.PtrToStringUni(v.pointer);
                case VT_BSTR: return Marshal.PtrToStringBSTR(v.pointer);
                case VT_LPSTR: return Marshal.PtrToStringAnsi(v.pointer);
                case VT_EMPTY:
                case VT_NULL: return null;
                case VT_R4: return v.r4.ToString();
                case VT_R8: return v.r8.ToString();
                case VT_I1: case VT_UI1: case VT_I2: case VT_UI2: case VT_I4: case VT_UI4:
                case VT_INT: case VT_UINT: case VT_I8: case VT_UI8: case VT_BOOL:
                    return Integer(ref v).ToString();
                default: return null; // a variant kind this reader does not unpack (arrays, blobs...)
            }
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    // Named by a using directive in DD; nothing in it is called.
}

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    // Named by a using directive in DD; nothing in it is called.
}
