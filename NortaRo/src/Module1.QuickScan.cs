using System.ComponentModel;
using System.Runtime.InteropServices;
using NortaRo;
using NortaRo.Scanners;

/// <summary>
/// The quick scan entry points of the native module: both run the scan core's quick scan
/// (QuickScan.run), which walks the TSK file system and hands its files to the session.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// Quick scan of a disk for a scan worker; e.Argument is the QuickScanArgument that says
    /// which files (live, deleted), and an error goes to e.Result.
    /// </summary>
    internal static void quickRecovery(DiskInfo disk, DoWorkEventArgs e)
    {
        QuickScan.run(disk, e);
    }

    /// <summary>
    /// Quick scan with the file kinds given directly; the error, if any, goes to e.Result when
    /// the caller passes a work item.
    /// </summary>
    internal static void lbx(DiskInfo disk, DoWorkEventArgs e, [MarshalAs(UnmanagedType.U1)] bool scanLive, [MarshalAs(UnmanagedType.U1)] bool scanDeleted)
    {
        DoWorkEventArgs args = new DoWorkEventArgs(new QuickScanArgument { scanLive = scanLive, scanDeleted = scanDeleted });
        QuickScan.run(disk, args);
        if (e != null && args.Result != null)
        {
            e.Result = args.Result;
        }
    }
}
