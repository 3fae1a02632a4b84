using System;
using System.Collections.Generic;
using System.IO;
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

    /// <summary>
    /// Joins a folder and a name with the Windows separator, as System::IO::Path::Combine does.
    /// </summary>
    internal static string gsm(string path1, string path2)
    {
        return Path.Combine(path1, path2);
    }

    /// <summary>
    /// The folder part of a path (Path::GetDirectoryName); empty when the path has none.
    /// </summary>
    internal static string gso(string path)
    {
        return Path.GetDirectoryName(path) ?? string.Empty;
    }

    /// <summary>
    /// The file-name part of a path (Path::GetFileName).
    /// </summary>
    internal static string gsp(string path)
    {
        return Path.GetFileName(path) ?? string.Empty;
    }

    /// <summary>
    /// The extension of a path with its dot (Path::GetExtension); empty when it has none.
    /// </summary>
    internal static string gsr(string path)
    {
        return Path.GetExtension(path) ?? string.Empty;
    }

    internal static string mja(string path1, string path2)
    {
        return Path.Combine(path1, path2);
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
    /// Fills the link of a missed attachment: the element shows the file name and links to it.
    /// attType is the attachment kind of the message (picture, voice, file...); the template
    /// has one element for every kind, so only the name is shown.
    /// </summary>
    internal static XmlElement idy(XmlElement el, string filename, int attType)
    {
        return HtmlTemplateF.UpdateAttachment(el, filename, filename != null ? Path.GetFileName(filename) : null);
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

    // Offsets in libtsk's public TSK_FS_INFO (tsk/fs/tsk_fs.h, 64-bit): offset, block_count,
    // block_size.
    private const int TskFsInfoOffset = 16;
    private const int TskFsInfoBlockCount = 56;
    private const int TskFsInfoBlockSize = 88;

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
        long fsOffset = *(long*)((byte*)fs + TskFsInfoOffset);
        ulong blockCount = *(ulong*)((byte*)fs + TskFsInfoBlockCount);
        uint blockSize = *(uint*)((byte*)fs + TskFsInfoBlockSize);
        long fsSize = (long)(blockCount * blockSize);
        if (fsOffset != offset)
        {
            return false;
        }
        return strictSize ? fsSize == size : fsSize <= size;
    }

    // --- SSH ------------------------------------------------------------------------------------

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
