using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using NortaRo;

/// <summary>
/// The Module1 helpers that managed code calls: path and time formatting, logging switches,
/// the main-thread id, the mDNS/SSH handle glue and the partition match used by DiskInfo.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// Managed id of the thread that first initialised the module (the UI thread of the app, which
    /// loads NortaRo before any worker starts). SessionManager pumps DoEvents only on it.
    /// </summary>
    internal static int mainThreadId = Thread.CurrentThread.ManagedThreadId;

    /// <summary>
    /// Counter behind GetUnknownFolderName; each unknown folder gets the next number.
    /// </summary>
    internal static ulong exi;

    private static bool IsPathSeparator(char c)
    {
        return c == '\\' || c == '/';
    }

    /// <summary>
    /// Joins two parts of a path with one backslash between them, whether or not either part
    /// already has one there: "\" and "GoPro" give "\GoPro", "\GoPro" and "\DCIM\a.mp4" give
    /// "\GoPro\DCIM\a.mp4". The names of found files are such backslash paths on every platform.
    /// </summary>
    internal static string gsm(string path1, string path2)
    {
        if (string.IsNullOrEmpty(path1))
        {
            return path2 ?? string.Empty;
        }
        if (string.IsNullOrEmpty(path2))
        {
            return path1;
        }
        bool endsWithSeparator = IsPathSeparator(path1[path1.Length - 1]);
        bool startsWithSeparator = IsPathSeparator(path2[0]);
        if (endsWithSeparator && startsWithSeparator)
        {
            return path1 + path2.Substring(1);
        }
        if (endsWithSeparator || startsWithSeparator)
        {
            return path1 + path2;
        }
        return path1 + "\\" + path2;
    }

    /// <summary>
    /// The folder part of a path: everything before the last separator ("\" for a name in the
    /// root), or empty when the path has no folder.
    /// </summary>
    internal static string gso(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }
        int last = path.LastIndexOfAny(new[] { '\\', '/' });
        if (last < 0)
        {
            return string.Empty;
        }
        return last == 0 ? path.Substring(0, 1) : path.Substring(0, last);
    }

    /// <summary>
    /// The file-name part of a path: everything after the last separator.
    /// </summary>
    internal static string gsp(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }
        int last = path.LastIndexOfAny(new[] { '\\', '/' });
        return last < 0 ? path : path.Substring(last + 1);
    }

    /// <summary>
    /// The extension of a path's file name with its dot (".mp4"), or empty when it has none.
    /// </summary>
    internal static string gsr(string path)
    {
        string name = gsp(path);
        int dot = name.LastIndexOf('.');
        return dot < 0 ? string.Empty : name.Substring(dot);
    }

    /// <summary>
    /// Joins a folder and a name the same way as gsm (the app data folder and a session file,
    /// or a vault label and a file's name).
    /// </summary>
    internal static string mja(string path1, string path2)
    {
        return gsm(path1, path2);
    }

    /// <summary>
    /// The folder part of a recovered object's name; the same rule as GlobalMembers.getFilePath,
    /// which AbstractFile uses.
    /// </summary>
    internal static string mjb(string fileName)
    {
        return GlobalMembers.getFilePath(fileName);
    }

    /// <summary>
    /// The last component of a recovered object's name; the same rule as
    /// GlobalMembers.getFileName, which AbstractFile uses.
    /// </summary>
    internal static string mjc(string fileName)
    {
        return GlobalMembers.getFileName(fileName);
    }

    /// <summary>
    /// The last component of a device path, e.g. "/dev/sda1" gives "sda1".
    /// </summary>
    internal static string lastPathComponent(string path)
    {
        if (path == null)
        {
            return null;
        }
        string trimmed = path.TrimEnd('/', '\\');
        int slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        return slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
    }

    /// <summary>
    /// Formats a Unix time (seconds) as local time with a .NET format string ("G", "t"...).
    /// </summary>
    internal static string hbs(long unixSeconds, string format)
    {
        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString(format);
    }

    /// <summary>
    /// Formats a Unix time (seconds) as local "yyyy-MM-dd" and "HH:mm:ss" joined by the given
    /// separator character.
    /// </summary>
    internal static string hbt(long unixSeconds, sbyte separator)
    {
        DateTimeOffset local = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
        return local.ToString("yyyy-MM-dd") + (char)(byte)separator + local.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Seconds between 1970-01-01 and 2001-01-01, the reference date of Apple (Core Data) times.
    /// </summary>
    private const long AppleReferenceDateUnixSeconds = 978307200L;

    /// <summary>
    /// Converts an Apple reference time (seconds since 2001-01-01, as iOS databases store it) to
    /// whole Unix seconds.
    /// </summary>
    internal static long lmt(double appleSeconds)
    {
        return (long)Math.Floor(appleSeconds) + AppleReferenceDateUnixSeconds;
    }

    /// <summary>
    /// Fills the link of a missed attachment: the file is not in the backup, so the element
    /// shows its name without a target. attType is the attachment kind of the message
    /// (picture, voice, file...); the template has one element for every kind, so only the
    /// name is shown. A null name clears the element (the side that did not send it).
    /// </summary>
    internal static XmlElement idy(XmlElement el, string filename, int attType)
    {
        return HtmlTemplateF.UpdateAttachment(el, null, filename);
    }

    /// <summary>
    /// Trace message of the iOS part: formatted and written only when verbose monitoring is on.
    /// </summary>
    internal static void jiz(string format, object[] args)
    {
        Logger.Trace(format, args);
    }

    /// <summary>
    /// GPR (camera recovery) monitoring follows the app's verbose monitoring switch.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GprScanMonitoringIsVerbose()
    {
        return Logger.IsVerbose;
    }

    /// <summary>
    /// Reports a fault of a reset request. The fault record holds the error code (int at 0)
    /// and a pointer to its UTF-8 text (at 8).
    /// </summary>
    internal static unsafe void printError(_fault_error_t_* er)
    {
        if (er == null)
        {
            Logger.Info("Reset failed: unknown error");
            return;
        }
        int code = *(int*)er;
        sbyte* text = *(sbyte**)((byte*)er + 8);
        string message = text != null ? Marshal.PtrToStringUTF8((IntPtr)text) : string.Empty;
        Logger.Info("Reset failed: error {0} {1}", code, message);
    }

    // --- TSK file systems ---------------------------------------------------------------------

    /// <summary>
    /// True when the file system lies on the byte range. Strict: it starts at offset and is
    /// exactly size bytes long. Loose: it starts at offset and is no longer than size.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool odl(TSK_FS_INFO* fs, long offset, long size, [MarshalAs(UnmanagedType.U1)] bool strictSize)
    {
        if (fs == null)
        {
            return false;
        }
        long fsOffset = tsk_fs_offset(fs);
        long fsSize = (long)(tsk_fs_block_count(fs) * tsk_fs_block_size(fs));
        if (fsOffset != offset)
        {
            return false;
        }
        return strictSize ? fsSize == size : fsSize <= size;
    }

    // --- SSH -----------------------------------------------------------------------------------

    /// <summary>
    /// Offers a host announced over mDNS as a disk to connect to. A host already listed (by
    /// its announcement, or a remembered connection to the same address) is only tagged with
    /// the announcement; otherwise a new-connection item carries the address and port the
    /// connection dialog starts from.
    /// </summary>
    internal static void addDiskFromMDNS(string instance, string address, ushort port)
    {
        DisksEnumerator enumerator = DisksEnumerator.shared;
        if (enumerator.diskWithMDNS(instance) != null)
        {
            return;
        }
        foreach (DiskInfo known in enumerator.disks())
        {
            if (known.extraInfo != null
                && known.extraInfo.TryGetValue(DiskInfo.ExtraSSHIPKey, out object ip)
                && string.Equals(ip as string, address, StringComparison.OrdinalIgnoreCase))
            {
                known.extraInfo[DiskInfo.ExtraSSHMDNSKey] = instance;
                return;
            }
        }
        DiskInfo disk = new DiskInfo();
        disk.diskType = DiskType.dtSSHNew;
        disk.label = instance;
        disk.diskUID = DisksEnumerator.uidFor("mdns://" + address + ":" + port, 0L);
        disk.extraInfo[DiskInfo.ExtraSSHIPKey] = address;
        disk.extraInfo[DiskInfo.ExtraSSHPortKey] = port;
        disk.extraInfo[DiskInfo.ExtraSSHMDNSKey] = instance;
        enumerator._addDisk(disk);
    }

    /// <summary>
    /// The 8-byte native SSHConnectionHandle holds one GC handle (gcroot) to the
    /// WeakReference&lt;SSHConnection&gt; of its connection.
    /// </summary>
    internal static unsafe WeakReference<SSHConnection> connectionReference(SSHConnectionHandle* handle)
    {
        IntPtr root = *(IntPtr*)handle;
        if (root == IntPtr.Zero)
        {
            return new WeakReference<SSHConnection>(null);
        }
        return (WeakReference<SSHConnection>)GCHandle.FromIntPtr(root).Target;
    }

    /// <summary>
    /// Frees the GC handle held by the native SSHConnectionHandle (the gcroot destructor); the
    /// caller deletes the 8 bytes of the handle itself.
    /// </summary>
    internal static unsafe void releaseConnectionHandle(SSHConnectionHandle* handle)
    {
        IntPtr root = *(IntPtr*)handle;
        if (root != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(root).Free();
            *(IntPtr*)handle = IntPtr.Zero;
        }
    }
}
