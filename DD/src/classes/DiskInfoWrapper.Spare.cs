/*
 * Wraps a disk model object (DiskInfo) for a WPF disk list and turns its state into bindable
 * display properties: group and sort keys, labels, size strings, icons, SMART health and
 * temperature, BitLocker state and vault pattern lists. Wrappers come from Get, which reuses the
 * instance already held in the global DisksList for the same DiskInfo reference, so one listed
 * disk maps to one wrapper. Many getters read dInfo afresh on each access and return an empty
 * string, null, zero or an undefined status when dInfo is null. VC, ImageExtraLarge and
 * isSmartMonitoring cache their values. Volumes without their own SMART data use the first
 * parent's. BitLocker unlocking either launches the system unlock wizard for volumes with a DOS
 * path, or asks for a password and opens the volume through the model.
 */
using NortaRo;
using static NortaRo.Localizer;
using DD.Views;
using AT.MIN;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace DD.classes;
/// <summary>
/// Implements INotifyPropertyChanged, but none of the properties shown raises PropertyChanged on
/// its own. The event is only raised when a VaultPattern handed out by vaultPatterns changes.
/// </summary>
public class DiskInfoWrapper : DependencyObject, INotifyPropertyChanged
{
    /// <summary>
    /// Public field rather than a property, so WPF bindings cannot observe it.
    /// </summary>
    public DetailInfoWindow InfoWindow;
    /// <summary>
    /// Cached vault configuration of the current disk. The dInfo setter refreshes it, and the VC
    /// getter fills it lazily if it is still null.
    /// </summary>
    private VaultConfig _vc;
    private DiskInfo _dInfo;
    /// <summary>
    /// Cache for ImageExtraLarge. It is never cleared, so the icon stays fixed even if dInfo is
    /// later replaced.
    /// </summary>
    private ImageSource imageExtraLarge;
    /// <summary>
    /// Tri-state cache for isSmartMonitoring: null means the registry has not yet confirmed the
    /// disk, true or false means a value is known.
    /// </summary>
    private bool? _isSmartMonitoring;
    /// <summary>
    /// Returns FSUnknown when no disk is attached, so bindings never see a null model.
    /// </summary>
    public NortaRo.FSType fsType { get => dInfo == null ? NortaRo.FSType.FSUnknown : dInfo.fsType; }

    /// <summary>
    /// Bit values that match the masks tested in vaultPatterns: 1 sets Files, 2 sets Subfolders and
    /// 4 sets Path.
    /// </summary>
    [Flags]
    public enum PatternFlag : uint
    {
        filter2file = 1u,
        filter2folder = 2u,
        filter2path = 4u,
    }

    /// <summary>
    /// Prefixes "\\?\" so the Win32 call accepts paths longer than MAX_PATH. A path that already
    /// begins with two backslashes (UNC or already prefixed) is passed unchanged. Example:
    /// "C:\data" becomes "\\?\C:\data". GetFileAttributes returns 0xFFFFFFFF (uint.MaxValue) when
    /// the path cannot be resolved, so that value counts as "does not exist".
    /// </summary>
    public static bool DirectoryExists(string path)
    {
        uint dwFileAttributes = GetFileAttributes(path.StartsWith("\\\\") ? path : "\\\\?\\" + path);
        return dwFileAttributes != uint.MaxValue && ((FileAttributes)dwFileAttributes).HasFlag(FileAttributes.Directory);
    }

    /// <summary>
    /// Same long-path prefixing and failure check as DirectoryExists, but true only when the
    /// attributes lack the Directory flag.
    /// </summary>
    public static bool FileExists(string path)
    {
        var _path = path.StartsWith("\\\\") ? path : "\\\\?\\" + path;
        uint dwFileAttributes = GetFileAttributes(_path);
        return dwFileAttributes != uint.MaxValue && !((FileAttributes)dwFileAttributes).HasFlag(FileAttributes.Directory);
    }



    public event PropertyChangedEventHandler? PropertyChanged;
    public Visibility GroupVisible { get; set; }
    public List<DiskInfoWrapper> RootObjects { get; set; }

    /// <summary>
    /// Convenience overload that treats the disk as a regular disk rather than a custom folder.
    /// </summary>
    public static DiskInfoWrapper Get(DiskInfo disk)
    {
        return Get(disk, false);
    }
    /// <summary>
    /// Looks up an existing wrapper by reference equality on dInfo. A new wrapper is stored in
    /// DisksList only when disk is non-null and not removed. For a null or removed disk, each call
    /// therefore builds a fresh, unshared wrapper, and isCustomFolder is applied only at creation
    /// time.
    /// </summary>
    public static DiskInfoWrapper Get(DiskInfo disk, bool isCustomFolder)
    {
        var res = Global.Instance.DisksList.Find(x => x.dInfo == disk);
        if (res == null)
        {

            res = new DiskInfoWrapper();
            res.dInfo = disk;
            res.IsCustomFolder = isCustomFolder;
            res.IsExpanded = true;
            if (disk != null && !disk.removed())
            {
                Global.Instance.DisksList.Add(res);
            }
        }
        return res;
    }

    public bool IsCustomFolder { get; set; }

    public bool IsSelected
    {
        get; set;

    }
    /// <summary>
    /// Starts true, and Get sets it to true again for new wrappers. No change notification is
    /// raised when it is set.
    /// </summary>
    private bool isExpanded = true;
    public bool IsExpanded
    {
        get
        {
            return isExpanded;
        }

        set
        {
            isExpanded = value;
        }

    }
    /// <summary>
    /// A folder or virtual disk counts as hidden only if it is also a system disk. For every other
    /// disk type the model's isHidden flag is used as is.
    /// </summary>
    public bool IsHidden
    {
        get
        {
            if (dInfo == null) { return false; }
            var res = dInfo.isHidden;
            if (dInfo.diskType == DiskType.DTFolder || dInfo.diskType == DiskType.DTVirtualDisk)
            {
                if (dInfo.isSystem() == false) { res = false; }
            }
            return res;

        }
    }
    /// <summary>
    /// Replacing the disk also resets the vault config cache to the new disk's vaultConf, so VC
    /// never points at the previous disk's configuration.
    /// </summary>
    public DiskInfo dInfo
    {

        set
        {
            _dInfo = value;
            _vc = null;
            if (_dInfo != null)
            {
                _vc = _dInfo.vaultConf;
            }
        }
        get { return _dInfo; }
    }
    /// <summary>
    /// If the setter stored null, the getter reloads vaultConf from the disk on the next read. An
    /// explicit null override therefore does not persist.
    /// </summary>
    public VaultConfig VC
    {
        get
        {

            if (_vc == null && dInfo != null)
            {
                _vc = _dInfo.vaultConf;
            }
            return _vc;
        }
        set { _vc = value; }
    }
    /// <summary>
    /// Both branches return the model label. Having parents does not change the result.
    /// </summary>
    public string Label
    {
        get
        {
            if (dInfo == null) { return ""; }

            if (dInfo.parents.Length == 0)
            {
                return dInfo.label;
            }
            else
            {
                var parent = dInfo.parents.First();
                var res = dInfo.label;
                return res;
            }
        }
    }

    /// <summary>
    /// When the disk itself has no SMART data (a partition or volume), the status of its first
    /// entry in allParents is used. Without either, the status is SmartStatusUndefined.
    /// </summary>
    public SmartStatus SmartStatus
    {
        get
        {
            if (dInfo == null) return SmartStatus.SmartStatusUndefined;
            if (dInfo.smartInfo == null)
            {
                if (dInfo.allParents.Count() > 0 && dInfo.allParents[0].smartInfo != null)
                {
                    return dInfo.allParents[0].smartInfo.status();
                }
                return SmartStatus.SmartStatusUndefined;

            }
            return dInfo.smartInfo.status();
        }
    }

    /// <summary>
    /// Calls Get for each direct child, which registers a wrapper for any child not yet in
    /// DisksList. Only direct children are checked, not grandchildren.
    /// </summary>
    public bool HasBitlockerPartitions
    {
        get
        {
            foreach (var item in dInfo.children)
            {
                DiskInfoWrapper diskInfoWrapper = Get(item);
                if (diskInfoWrapper.BitLocker == BitLockerState.Encrypted || diskInfoWrapper.BitLocker == BitLockerState.Locked)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Depth-first search that stops at the first disk, at any depth, that is marked system or
    /// boot.
    /// </summary>
    public static bool HasSystemPartitions(DiskInfo diskInfo)
    {
        if (diskInfo.isSystem() || diskInfo.isBoot()) { return true; }
        foreach (var item in diskInfo.children)
        {
            var res = HasSystemPartitions(item);
            if (res == true) { return res; }
        }
        return false;
    }
    /// <summary>
    /// HasFlag is true when every bit of the disk's mask is also set in RAID_MASK. The search
    /// recurses through all children and stops at the first match.
    /// </summary>
    public bool HasRaid(DiskInfo diskInfo)
    {
        if (BaseDiskListView.RAID_MASK.HasFlag(BaseDiskListView.diskMask(diskInfo))) { return true; }
        foreach (var item in diskInfo.children)
        {
            var res = HasRaid(item);
            if (res == true) { return res; }
        }
        return false;
    }
    /// <summary>
    /// Any of the listed conditions disqualifies the disk. Once all pass, or when dInfo is null,
    /// the result depends only on whether GPR_MASK contains the disk's mask bits.
    /// </summary>
    public bool IsGPRAvailable
    {
        get
        {
            if (dInfo != null)
            {
                // 1024^4 = 1,099,511,627,776 bytes. A disk one byte larger than this is rejected.
                ulong TB = 1024UL * 1024 * 1024 * 1024;

                if (IsInternal(dInfo) || dInfo.size > TB || dInfo.children.Length > 3 || dInfo.isBoot() || dInfo.isSystem() || dInfo.isSSH ||
                    BaseDiskListView.isChildrenDiskOfMask(dInfo, BaseDiskListView.RAID_MASK) || BaseDiskListView.isNestedDiskOfMask(dInfo, BaseDiskListView.RAID_MASK) ||
                    BaseDiskListView.isChildrenDiskOfMask(dInfo, BaseDiskListView.NAS_MASK) || BaseDiskListView.isNestedDiskOfMask(dInfo, BaseDiskListView.NAS_MASK) || BitLocker != BitLockerState.NotEncrypted || HasBitlockerPartitions || HasSystemPartitions(dInfo)
                    )
                {
                    return false;
                }
            }
            return BaseDiskListView.GPR_MASK.HasFlag(BaseDiskListView.diskMask(dInfo));
        }
    }
    /// <summary>
    /// Walks up the parent chain, but only the first parent is followed, because the loop returns
    /// on its first pass. The result is true when an ancestor on that chain is a DTHardDisk.
    /// </summary>
    private bool IsInternal(DiskInfo diskInfo)
    {
        if (diskInfo.diskType == DiskType.DTHardDisk)
        {
            return true;
        }
        foreach (var item in diskInfo.parents)
        {
            return IsInternal(item);
        }
        return false;
    }
    /// <summary>
    /// Win32 call used by DirectoryExists and FileExists. CharSet.Unicode is needed for the "\\?\"
    /// long-path prefix to take effect.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFileAttributes(string lpFileName);
    /// <summary>
    /// For volumes with a DOS path, reads the shell property System.Volume.BitLockerProtection.
    /// Values 1, 3 and 5 map to Encrypted, 6 maps to Locked, and any other value or a failure while
    /// reading falls through to NotEncrypted. Without a DOS path, only DTEncrypted disks are
    /// classified, using the model's isBitlockerOpened flag.
    /// </summary>
    public BitLockerState BitLocker
    {
        get
        {
            if (dInfo != null)
            {

                if (dInfo.VolumeDosPath != null)
                {
                    try
                    {
                        // The code depends on the Windows API Code Pack shell library. An unknown
                        // path throws, and the empty catch below turns that into NotEncrypted.
                        var shellFile = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(dInfo.VolumeDosPath);

                        var bitLockerSystemDrive = shellFile.Properties.GetProperty("System.Volume.BitLockerProtection") as Microsoft.WindowsAPICodePack.Shell.PropertySystem.ShellProperty<int?>;
                        int? value = bitLockerSystemDrive.Value;
                        if (value == 1 || value == 3 || value == 5)
                        {
                            return BitLockerState.Encrypted;
                        }
                        if (value == 6)
                        {
                            return BitLockerState.Locked;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                else
                {
                    if (dInfo.diskType == DiskType.DTEncrypted)
                    {
                        if (dInfo.isBitlockerOpened == false)
                        {
                            return BitLockerState.Locked;
                        }
                        else
                        {
                            return BitLockerState.Encrypted;
                        }
                    }
                }
            }
            return BitLockerState.NotEncrypted;
        }
    }
    /// <summary>
    /// Does nothing unless the volume is currently Locked. A mounted volume with a DOS path is
    /// handed to the system unlock wizard. Otherwise the user is asked for a password, which is
    /// passed to the model.
    /// </summary>
    public void UnlockBitLocker()
    {
        if (BitLocker == BitLockerState.Locked)
        {
            if (dInfo.VolumeDosPath != null)
            {
                var shellTriggered = true;
                try
                {
                    // Windows 7 (version 6.1) ships the wizard under a different executable name
                    // than later releases.
                    if (IsWindows7)
                    {
                        Process.Start("BdeUnlockWizard.exe", dInfo.VolumeDosPath);
                    }
                    else
                    {
                        Process.Start("bdeunlock.exe", dInfo.VolumeDosPath);
                    }
                }
                catch (System.Runtime.CompilerServices.RuntimeWrappedException e)
                {
                    shellTriggered = false;

                    Logger.Info("UnlockBitLocker RuntimeWrappedException: {0}", e.Message);
                }
                catch (Exception e)
                {
                    shellTriggered = false;
                    Logger.Info("UnlockBitLocker Exception: {0}", e.Message);
                }
                if (shellTriggered == false) {
                    var isServer = Utils.IsWindowsServer();
                    Logger.Info("IsWindowsServer - {0}",isServer);
                    // Looks for bdeunlock.exe in the System folder. When it is missing, a yes/no
                    // warning is shown, and the No answer opens a support mail link.
                    string system32Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "bdeunlock.exe");
                    Logger.Info("Check for exist bdeunlock - {0}",system32Root);
                    if (System.IO.Path.Exists(system32Root) == false) {
                        Logger.Info("{0} - not exist", system32Root);
                        if (CustomMessageBox.ShowHtmlYesNo(Resources.Strings.Default_aspx.msg3821,Resources.Strings.Default_aspx.msg3830,Resources.Strings.Default_aspx.msgok,Resources.Strings.Default_aspx.msg0258,MessageBoxImage.Warning) == MessageBoxResult.No) {
                            Utils.OpenUrl("mailto:support@helpdesk.example");
                        }
                    }
                }
            }
            else
            {
                // The cast assumes the ExtraBitlockerRecoveryKey entry exists. Its value is
                // inserted into the prompt through the msg3787 pattern, and it is also the
                // identifier under which a password can be saved.
                var obj = (string)dInfo.extraInfo["ExtraBitlockerRecoveryKey"];
                if (obj != null) {


                    var patternString = LocalizeString.Invoke("msg3787");
                    var message = Tools.sprintf(patternString, obj);
                    var saveKey = false;
                    // Returns null when the user cancels. saveKey reports whether the user asked
                    // for the password to be remembered.
                    var _password = Utils.AskPasswordDialog(LocalizeString.Invoke("msg3788"), message, new string[]
                    {
                        LocalizeString.Invoke("msgok"),
                        LocalizeString.Invoke("msgcancel")
                    }, out saveKey, true);

                    if (_password != null)
                    {
                        if (dInfo.openBitlocker(_password) == DDBitlockerStatus.DDBitlockerStatusOk)
                        {
                            if (saveKey)
                            {
                                // The password is saved only after openBitlocker reports success,
                                // so a wrong password is never stored.
                                DiskInfo.saveBitLockerWithIdentifier(obj, _password);
                            }
                        }
                        else
                        {

                            var dlg = new CustomMessageBoxWindow(LocalizeString.Invoke("msg3819"), LocalizeString.Invoke("msg3818"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            dlg.OkButtonText = Resources.Strings.Default_aspx.msgok;
                            // Dims the main window while the modal failure dialog is open and
                            // restores it once ShowDialog returns.
                            Global.Instance.OverlayVisible = true;
                            dlg.ShowDialog();
                            Global.Instance.OverlayVisible = false;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Builds a sort key of the group enum name followed by a DOS path. It tries the disk's own
    /// path first. If the disk has any children, the first child path is used and parents are not
    /// searched. Only a disk without children searches its parents. Failing both, it searches the
    /// children of dInfo.disk. "ZZZZ" places disks with no path after those with drive paths inside
    /// the same group, e.g. "DTGPartitionsC:" before "DTGPartitionsZZZZ".
    /// </summary>
    public string VolumePath
    {
        get
        {
            if (dInfo == null) { return null; }
            if (dInfo.VolumeDosPath != null)
            {
                return this.GroupOrder.ToString() + dInfo.VolumeDosPath;
            }
            if (dInfo.allChildren.Count() > 0)
            {
                foreach (var item in dInfo.allChildren)
                {
                    if (item.VolumeDosPath != null)
                    {
                        return this.GroupOrder.ToString() + item.VolumeDosPath;
                    }
                }
            }
            else
            {
                if (dInfo.allParents.Count() > 0)
                {
                    foreach (var item in dInfo.allParents)
                    {
                        if (item.VolumeDosPath != null)
                        {
                            return this.GroupOrder.ToString() + item.VolumeDosPath;
                        }
                    }
                }
            }
            if (dInfo.disk != null)
            {
                foreach (var item in dInfo.disk.allChildren)
                {
                    if (item.VolumeDosPath != null)
                    {
                        return this.GroupOrder.ToString() + item.VolumeDosPath;
                    }
                }
            }
            return this.GroupOrder.ToString() + "ZZZZ";
        }
    }
    /// <summary>
    /// Top-level disks that report a bus show the bus name instead of the file system enum name.
    /// </summary>
    public string FileSystemString
    {
        get
        {
            if (dInfo == null) { return ""; }
            if (dInfo.parents.Count() == 0 && dInfo.bus != null)
            {
                return dInfo.bus;
            }
            return dInfo.fsType.ToString();
        }
    }
    /// <summary>
    /// Starts from the msg3505 pattern filled with the file system string and size. FSFreecom disks
    /// without a bus show the size alone. A root with children gets a trailing ", " so
    /// UnderLineSubStringInfo can follow it. Any disk with parents is wrapped in the msg3013
    /// pattern and ends with a space.
    /// </summary>
    public string SubStringInfo
    {
        get
        {
            if (dInfo == null) { return ""; }
            var res = Tools.sprintf(LocalizeString.Invoke("msg3505"), FileSystemString, DiskSizeStr);

            if (dInfo.fsType == NortaRo.FSType.FSFreecom && dInfo.bus == null)
            {
                res = DiskSizeStr;
            }

            if (dInfo.allParents.Count() == 0 && dInfo.allChildren.Count() > 0)
            {
                res += ", ";
            }

            if (dInfo.allParents.Count() > 0)
            {
                return Tools.sprintf(LocalizeString.Invoke("msg3013"), res) + " ";
            }
            else
            {
                return res;
            }

        }
    }
    /// <summary>
    /// Companion line to SubStringInfo: a root disk shows its child count, and a child shows the
    /// label of its first entry in allParents. dInfo is not checked for null here.
    /// </summary>
    public string UnderLineSubStringInfo
    {
        get
        {
            if (dInfo.allParents.Count() == 0 && dInfo.allChildren.Count() > 0)
            {
                return Tools.sprintf(LocalizeString.Invoke("msg3012"), dInfo.allChildren.Count().ToString());
            }
            if (dInfo.allParents.Count() > 0)
            {
                return dInfo.allParents[0].label;
            }
            return "";
        }
    }

    /// <summary>
    /// Not cached: every read queries the shell icon again. When the path has no icon or the
    /// conversion fails, the bundled DriveIcon bitmap is used.
    /// </summary>
    public ImageSource ImageJumbo
    {
        get
        {
            if (dInfo == null) { return null; }
            if ((dInfo != null) && (dInfo.VolumeDosPath != null))
            {
                System.Drawing.Icon icon = IconReader.GetPathJumboIcon(dInfo.VolumeDosPath);
                if (icon != null)
                {
                    ImageSource imageSource = ImageExtension.Icon2ImageSource(icon);
                    if (imageSource != null)
                    {
                        return imageSource;
                    }
                }
            }

            return ImageExtension.ImageSourceFromBitmap(Properties.Resources.DriveIcon);
        }
    }
    /// <summary>
    /// Unlike Image and ImageJumbo, the result, including the DriveIcon fallback, is cached in
    /// imageExtraLarge after the first read.
    /// </summary>
    public ImageSource ImageExtraLarge {
        get
        {
            if (imageExtraLarge != null) { return imageExtraLarge; }
            if (dInfo == null) {
                return null;
            }
            if ((dInfo != null) && (dInfo.VolumeDosPath != null))
            {
                System.Drawing.Icon icon = IconReader.GetPathExtraLargeIcon(dInfo.VolumeDosPath);
                

                if (icon != null)
                {
                    imageExtraLarge = ImageExtension.Icon2ImageSource(icon);
                    if (imageExtraLarge != null)
                    {
                        return imageExtraLarge;
                    }
                }
            }

            imageExtraLarge = ImageExtension.ImageSourceFromBitmap(Properties.Resources.DriveIcon);
            return imageExtraLarge;
        }
    }
    /// <summary>
    /// Same lookup and fallback as ImageJumbo, using the normal-size shell icon, and also not
    /// cached.
    /// </summary>
    public ImageSource Image
    {
        get
        {
            if (dInfo == null) { return null; }
            if ((dInfo != null) && (dInfo.VolumeDosPath != null))
            {

                System.Drawing.Icon icon = IconReader.GetPathIcon(dInfo.VolumeDosPath);
                if (icon != null)
                {
                    ImageSource imageSource = ImageExtension.Icon2ImageSource(icon);
                    if (imageSource != null)
                    {
                        return imageSource;
                    }
                }
            }

            return ImageExtension.ImageSourceFromBitmap(Properties.Resources.DriveIcon);
        }
    }
    /// <summary>
    /// A non-negative model number is returned as is, and a negative number on a parentless disk is
    /// returned unchanged. A partition with a negative number returns the integer value of its
    /// group. Any other child returns its first parent's number.
    /// </summary>
    public int PhysicalNumber
    {
        get
        {
            if (dInfo == null) { return -1; }
            if (dInfo.physicalNumber >= 0) { return dInfo.physicalNumber; }
            if (dInfo.parents.Length == 0) { return dInfo.physicalNumber; }
            var parent = dInfo.parents.First();
            if (dInfo.diskType == NortaRo.DiskType.DTPartition)
            {
                return (int)this.GroupOrder;
            }

            return parent.physicalNumber;
        }
    }
    /// <summary>
    /// Branch order decides the group. DTSSHDisk, DTSSHPartition, DTSSHRAID, DTSSHPool and
    /// DTSSHRAIDPool match earlier branches, so only DTSSHPoolDisk, DTSSHzfs and DTSSHFile reach
    /// DTGSSH. Types not listed fall to DTGOthers.
    /// </summary>
    public DiskTypeGroup GroupOrder
    {

        get
        {
            if (dInfo == null)
            {
                return DiskTypeGroup.DTGOthers;
            }
            if (dInfo.diskType == DiskType.DTHardDisk
                || dInfo.diskType == DiskType.DTOtherDisk
                || dInfo.diskType == DiskType.DTSSHDisk)
            {
                return DiskTypeGroup.DTGHardwareDisks;
            }
            if (dInfo.diskType == DiskType.DTVirtualDisk || dInfo.diskType == DiskType.DTFolder)
            {
                return DiskTypeGroup.DTGMountedImages;
            }
            if (dInfo.diskType == DiskType.DTPVolume
                || dInfo.diskType == DiskType.DTEncrypted
                || dInfo.diskType == DiskType.DTSSHRAIDPool
                || dInfo.diskType == DiskType.DTSSHPool
                || dInfo.diskType == DiskType.DTDMGDevice
                || dInfo.diskType == DiskType.DTRepaired
            )
            {
                return DiskTypeGroup.DTGLogicalVolumes;
            }
            if (dInfo.diskType == DiskType.DTPartition
                || dInfo.diskType == DiskType.DTMain
                || dInfo.diskType == DiskType.DTTimemachine
                || dInfo.diskType == DiskType.DTCoreStorage
                || dInfo.diskType == DiskType.DTSSHPartition)
            {
                return DiskTypeGroup.DTGPartitions;
            }
            if (dInfo.diskType == DiskType.DTRAID5
                || dInfo.diskType == DiskType.DTRAID0
                || dInfo.diskType == DiskType.DTSSHRAID)
            {
                return DiskTypeGroup.DTGRaids;
            }
            if (dInfo.diskType == DiskType.DTPad
                || dInfo.diskType == DiskType.DTPhone
                || dInfo.diskType == DiskType.DTTablet
                || dInfo.diskType == DiskType.DTMiPod)
            {
                return DiskTypeGroup.DTGIOS;
            }
            if (dInfo.diskType == DiskType.DTSSHDisk
                    || dInfo.diskType == DiskType.DTSSHPartition
                    || dInfo.diskType == DiskType.DTSSHRAID
                    || dInfo.diskType == DiskType.DTSSHPool
                    || dInfo.diskType == DiskType.DTSSHRAIDPool
                    || dInfo.diskType == DiskType.DTSSHPoolDisk
                    || dInfo.diskType == DiskType.DTSSHzfs
                    || dInfo.diskType == DiskType.DTSSHFile)
            {
                return DiskTypeGroup.DTGSSH;
            }
            return DiskTypeGroup.DTGOthers;
        }
    }
    /// <summary>
    /// True for a virtual disk itself or for a disk whose first parent is a virtual disk. Deeper
    /// descendants of a virtual disk are not counted.
    /// </summary>
    public bool IsMounted
    {
        get
        {
            if (dInfo == null) { return false; }
            if (dInfo.diskType == DiskType.DTVirtualDisk)
            {
                return true;
            }
            if (dInfo.diskType != DiskType.DTVirtualDisk)
            {
                if (dInfo.parents.Count() > 0)
                {
                    var parent = dInfo.firstParent;
                    if (parent != null && parent.diskType == DiskType.DTVirtualDisk)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Maps each group to a localized string. GroupName below uses different resources for every
    /// group except DTGSSH, where both return msg3674.
    /// </summary>
    public string GroupNames
    {
        get
        {
            switch (this.GroupOrder)
            {
                case DiskTypeGroup.DTGHardwareDisks:
                    return Resources.Strings.Default_aspx.msg2087;

                case DiskTypeGroup.DTGMountedImages:
                    return Resources.Strings.Default_aspx.msg0157;
                case DiskTypeGroup.DTGLogicalVolumes:
                    return Resources.Strings.Default_aspx.msg2086;
                case DiskTypeGroup.DTGPartitions:
                    return Resources.Strings.Default_aspx.msg2610;
                case DiskTypeGroup.DTGRaids:
                    return Resources.Strings.Default_aspx.msg2595;
                case DiskTypeGroup.DTGSSH:
                    return Resources.Strings.Default_aspx.msg3674;
                default:
                    return Resources.Strings.Default_aspx.msg2088;

            }
        }
    }
    public string GroupName
    {
        get
        {
            switch (this.GroupOrder)
            {
                case DiskTypeGroup.DTGHardwareDisks:
                    return Resources.Strings.Default_aspx.msg2576;
                case DiskTypeGroup.DTGMountedImages:
                    return Resources.Strings.Default_aspx.msg2577;
                case DiskTypeGroup.DTGLogicalVolumes:
                    return Resources.Strings.Default_aspx.msg2578;
                case DiskTypeGroup.DTGPartitions:
                    return Resources.Strings.Default_aspx.msg2579;
                case DiskTypeGroup.DTGRaids:
                    return Resources.Strings.Default_aspx.msg2604;
                case DiskTypeGroup.DTGSSH:
                    return Resources.Strings.Default_aspx.msg3674;
                default:
                    return Resources.Strings.Default_aspx.msg2276;

            }
        }
    }

    /// <summary>
    /// Reads through VC, so a disk without a vault configuration throws here rather than returning
    /// an empty list.
    /// </summary>
    public List<string> vaultFolders
    {
        get
        {
            return VC.folders;
        }

    }
    /// <summary>
    /// Builds new VaultPattern objects on every read, with index set to the position in
    /// VC.patterns. Bits 1, 2 and 4 of the matching patternFlags entry set Files, Subfolders and
    /// Path, e.g. flags 5 give Files and Path. patternFlags must have at least as many entries as
    /// patterns. Each object is subscribed to PatternStateChanged, so editing any pattern raises
    /// this wrapper's PropertyChanged.
    /// </summary>
    public List<VaultPattern> vaultPatterns
    {
        get
        {
            List<VaultPattern> result = new List<VaultPattern>();
            for (int i = 0; i < VC.patterns.Count(); i++)
            {
                var vp = new VaultPattern();
                vp.index = i;
                vp.Title = VC.patterns[i];
                uint pFlags = VC.patternFlags[i];
                if ((pFlags&1)==1) { vp.Files = true; } else { vp.Files = false; }
                if ((pFlags & 2) == 2) { vp.Subfolders = true; } else { vp.Subfolders = false; }
                if ((pFlags & 4) == 4) { vp.Path = true; } else { vp.Path = false; }
                vp.PropertyChanged += PatternStateChanged;
                result.Add(vp);
            }
            return result;
        }
    }
    /// <summary>
    /// Converts the model's tuple into a value tuple, with all four values zero when the model has
    /// no statistics.
    /// </summary>
    public (int, int, int, long) vaultStats
    {
        get
        {
            var t = _dInfo.vaultStats;
            
            if (t == null) { return (0, 0, 0, 0); }
            return (t.Item1, t.Item2, t.Item3, t.Item4);
        }
    }

    /// <summary>
    /// Detaches the current invocation list from PropertyChanged and always returns true.
    /// </summary>
    public bool isEventNull()
    {
        var tmp = this.PropertyChanged;
        this.PropertyChanged -= tmp;
        return true;
    }
    /// <summary>
    /// Forwards the pattern's sender with an empty property name, which WPF treats as "all
    /// properties changed", so every binding on the sender is refreshed.
    /// </summary>
    public void PatternStateChanged(Object sender, PropertyChangedEventArgs e)
    {
        PropertyChangedEventHandler handler = this.PropertyChanged;
        if (handler != null)
        {
            handler(sender, new PropertyChangedEventArgs(""));
        }
    }
    /// <summary>
    /// Returns an empty string when the autosaved scan file is missing or SessionManager cannot
    /// read it. Otherwise the file's last write time is formatted as month/day/two-digit year,
    /// regardless of culture.
    /// </summary>
    public string SessionDate()
    {
        if (dInfo == null) { return ""; }
        var fileName = dInfo.autosavedScanFileName;
        if (!File.Exists(fileName)) return "";
        var stat = SessionManager.shared.statForSession(fileName);
        if (stat == null) { Logger.Info("DiskInfoWrapper::SessionDate::load session error"); return ""; }
        var fileDate = File.GetLastWriteTime(fileName);
        var shortDataString = "MM/d/yy";
        return fileDate.ToString(shortDataString);
    }
    /// <summary>
    /// Later checks override earlier ones. Example: 30 minutes gives "30" with msg0919, and 5 hours
    /// gives "5" with msg0917. At 36 hours (int)TotalDays is 1, so the hours branch first sets
    /// "36", then the days branch replaces it with "1" and msg1103. Minutes and hours only show
    /// below one full day.
    /// </summary>
    public string SessionAgo()
    {
        if (dInfo == null) { return ""; }
        var fileName = dInfo.autosavedScanFileName;
        if (!File.Exists(fileName)) return "";
        var stat = SessionManager.shared.statForSession(fileName);
        if (stat == null) { Logger.Info("DiskInfoWrapper::SessionAgo::load session error"); return ""; }
        var fileDate = File.GetLastWriteTime(fileName);
        string res = "";

        var deltaTime = DateTime.Now - fileDate;
        if ((int)deltaTime.TotalDays <= 1 && deltaTime.TotalHours < 1)
        {
            res = ((int)deltaTime.TotalMinutes).ToString() + " " + Resources.Strings.Default_aspx.msg0919;
        }
        if ((int)deltaTime.TotalDays <= 1 && deltaTime.TotalHours >= 1)
        {
            res = ((int)deltaTime.TotalHours).ToString() + " " + Resources.Strings.Default_aspx.msg0917;
        }
        if ((int)deltaTime.TotalDays > 0)
        {
            res = ((int)deltaTime.TotalDays).ToString() + " " + Resources.Strings.Default_aspx.msg1103;
        }

        return res;
    }
    /// <summary>
    /// Keeps a registry multi-string list named MonitoringDrives of diskUID values. The setter
    /// updates the cache, adds the ID without duplicating it or removes it, then writes the whole
    /// list back. The setter does not check dInfo for null.
    /// </summary>
    public bool isSmartMonitoring
    {
        set
        {

            var smDrives = RegistryHelper.GetMultyStringValue("MonitoringDrives");
            _isSmartMonitoring = value;

            var index = smDrives.FindIndex(x => x == dInfo.diskUID);
            if (value == true)
            {
                if (index < 0)
                {
                    smDrives.Add(dInfo.diskUID);
                }
            }
            else
            {
                if (index >= 0)
                {
                    smDrives.RemoveAt(index);
                }
            }
            RegistryHelper.SaveMultyStringValue(smDrives, "MonitoringDrives");
        }
        get
        {
            if (dInfo == null) { return false; }
            // Only a positive registry match is cached. While the disk is absent, the list is
            // reread on every get. Convert.ToBoolean of a null bool? gives false.
            if (_isSmartMonitoring == null)
            {
                var smDrives = RegistryHelper.GetMultyStringValue("MonitoringDrives");

                var index = smDrives.FindIndex(x => x == dInfo.diskUID);
                if (index >= 0)
                {
                    _isSmartMonitoring = true;
                }
            }

            return Convert.ToBoolean(_isSmartMonitoring);
        }
    }
    /// <summary>
    /// The SSD health line appears only when the health level is positive. Uptime is followed by
    /// msg0917, and power cycles end the text without a trailing newline.
    /// </summary>
    public string DriveInfo
    {
        get
        {
            if (dInfo == null || dInfo.smartInfo == null) { return ""; }
            string drvInfo = "";
            if (dInfo.smartInfo.ssdHealthLevel() > 0)
            {
                drvInfo = Resources.Strings.Default_aspx.msg0799 + " " + dInfo.smartInfo.ssdHealthLevel().ToString() + "%" + " \n";
            }
            drvInfo = drvInfo + Resources.Strings.Default_aspx.msg0340 + " " + dInfo.smartInfo.diskUptime().ToString() + " " + Resources.Strings.Default_aspx.msg0917 + "\n";
            drvInfo = drvInfo + Resources.Strings.Default_aspx.msg0798 + " " + dInfo.smartInfo.diskPowerCycles().ToString();

            return drvInfo;
        }
    }
    /// <summary>
    /// A temperature of -1000 or below means no reading and shows "--". The TempFormat registry
    /// value defaults to 1 in non-metric regions, and any non-zero value selects Fahrenheit.
    /// Example: 40 °C becomes (int)(40 * 1.8 + 32) = 104 °F.
    /// </summary>
    public string DriveTemp
    {
        get
        {
            if (dInfo == null || dInfo.smartInfo == null || (dInfo.smartInfo.diskTemperature() <= -1000))
            {
                return "--";
            }
            var regionalFormat = (!System.Globalization.RegionInfo.CurrentRegion.IsMetric) ? 1 : 0;
            bool Celsius = Convert.ToBoolean(RegistryHelper.GetIntValue("TempFormat", regionalFormat)) == false;
            var tempString = dInfo.smartInfo.diskTemperature().ToString() + "°C";
            if (Celsius == false)
            {
                tempString = ((int)(dInfo.smartInfo.diskTemperature() * 1.8 + 32)).ToString() + "°F";
            }
            return tempString;
        }
    }
    /// <summary>
    /// Same conversion rule as DriveTemp, but with only a degree sign and no unit letter.
    /// dInfo.smartInfo is not checked for null here.
    /// </summary>
    public string SmartTemp
    {
        get
        {
            if (dInfo == null || (dInfo.smartInfo.diskTemperature() <= -1000))
            {
                return "--";
            }
            string tempString = dInfo.smartInfo.diskTemperature().ToString() + "°";

            int regionalFormat = (!System.Globalization.RegionInfo.CurrentRegion.IsMetric) ? 1 : 0;
            if (Convert.ToBoolean(RegistryHelper.GetIntValue("TempFormat", regionalFormat)))
            {
                tempString = ((int)(dInfo.smartInfo.diskTemperature() * 1.8 + 32)).ToString() + "°";
            }
            return tempString;
        }
    }
    /// <summary>
    /// A disk without its own SMART data uses its first parent's data, as SmartStatus does. Data
    /// that is not SMART-capable yields 0 issues.
    /// </summary>
    public int IssuesCount
    {
        get
        {
            if (dInfo == null) { return 0; }
            if (dInfo.smartInfo == null)
            {
                if (dInfo.allParents.Count() > 0)
                {
                    if (dInfo.allParents[0].smartInfo != null && dInfo.allParents[0].smartInfo.IsCapable())
                    {
                        return issuesCount(dInfo.allParents[0].smartInfo);
                    }
                }
                return 0;
            }

            if (dInfo.smartInfo.IsCapable() == false)
            {
                return 0;
            }
            return issuesCount(dInfo.smartInfo);
        }
    }
    /// <summary>
    /// Counts attributes whose status is Danger or Warning. A null wrapper or attribute list gives
    /// 0.
    /// </summary>
    private int issuesCount(SmartInfoWrapper siw)
    {
        var res = 0;
        if (siw == null) { return res; }
        if (siw.smartAttributes() == null) { return res; }
        foreach (var item in siw.smartAttributes())
        {
            if (item.Status == SmartStatus.SmartStatusDanger || item.Status == SmartStatus.SmartStatusWarning)
            {
                res++;
            }
        }
        return res;

    }
    public int ChildrenCount
    {
        get { return (dInfo != null) ? dInfo.allChildren.Count() : 0; }
    }

    /// <summary>
    /// Adds the group's enum value to the physical number. Since PhysicalNumber can be -1 and
    /// groups differ by their enum values, the result is only a rough ordering key.
    /// </summary>
    public int order
    {
        get { return (int)this.GroupOrder + this.PhysicalNumber; }
    }
    /// <summary>
    /// Exposes the wrapper itself so templates can bind back to it.
    /// </summary>
    public object RepresentedObject
    {
        get { return this; }
    }
    public Visibility isNewPartition
    {
        get { return Visibility.Collapsed; }
    }

    public DiskType DiskType
    {
        get
        {
            if (dInfo != null) { return dInfo.diskType; }
            return DiskType.DTUnknown;
        }
    }

    /// <summary>
    /// Casts ssdHealthStatus to SmartStatus and reads smartInfo without a null check.
    /// </summary>
    public SmartStatus SmartSSDHealthStatus
    {
        get
        {
            if (dInfo != null)
            {
                return (SmartStatus)dInfo.smartInfo.ssdHealthStatus();
            }
            return SmartStatus.SmartStatusUndefined;
        }
    }
    public SmartStatus SmartTempStatus
    {
        get
        {
            if (dInfo != null && dInfo.smartInfo != null)
            {
                return dInfo.smartInfo.temperatureStatus();
            }

            return SmartStatus.SmartStatusUndefined;
        }
    }
    /// <summary>
    /// True only when ExtraInfoSSDKey is present and its boxed value is true. A missing key means
    /// not an SSD.
    /// </summary>
    public bool IsSSD
    {
        get
        {
            return (dInfo != null) ? dInfo.extraInfo.ContainsKey("ExtraInfoSSDKey") && (bool)dInfo.extraInfo["ExtraInfoSSDKey"] == true : false;

        }
    }
    public bool IsOverHeating
    {
        get { return this.SmartTempStatus == SmartStatus.SmartStatusDanger; }
    }
    public bool HasIssue
    {
        // A corrupted RAID counts as an issue even when SMART reports no failing attributes.
        get { return (dInfo != null) ? IssuesCount > 0 || dInfo.isCorruptedRaid == true : false; }
    }
    /// <summary>
    /// Mirrors IssuesCount &gt; 0 and is independent of whether SMART monitoring is enabled.
    /// </summary>
    public bool SmartEnabled
    {
        get { return IssuesCount > 0; }
    }

    public bool IsCurruptedRaid
    {
        get { return (dInfo != null) ? dInfo.isCorruptedRaid == true : false; }
    }

    /// <summary>
    /// Reads through VC without a null check.
    /// </summary>
    public bool IsActiveVC
    {
        get { return VC.isActive; }
    }
    public bool IsReadOnly
    {
        get
        {
            return dInfo != null ? dInfo.isReadOnly == true : false;
        }
    }
    public bool IsProtected
    {
        get
        {
            bool res = dInfo != null ? dInfo.isProtected == true : false;
            return res;
        }
    }
    public bool IsEncrypted
    {
        get { return dInfo != null ? dInfo.isEncrypted == true : false; }
    }
    public bool CanProtected
    {
        // A read-only disk can never be protected, whatever the model's canProtected says.
        get { return (dInfo != null) ? (dInfo.canProtected  && !dInfo.isReadOnly) : false; }
    }

    public bool HaveDatabase
    {
        get { return dInfo != null ? dInfo.haveDataBase() == true : false; }
    }
    public bool CanQuickScan
    {
        get { return dInfo != null ? dInfo.canQuickScan : false; }
    }
    /// <summary>
    /// Windows 7 reports OS version 6.1. The non-short-circuit &amp; is used, but both operands are
    /// plain comparisons.
    /// </summary>
    public bool IsWindows7
    {
        get { return ((Environment.OSVersion.Version.Major == 6) & (Environment.OSVersion.Version.Minor == 1)); }

    }


    /// <summary>
    /// Overheating takes priority: the msg3438 text replaces the issue count whenever the
    /// temperature status is Danger.
    /// </summary>
    public string IssueString
    {
        get
        {
            if (this.IsOverHeating == false)
            {
                return Tools.sprintf(LocalizeString.Invoke("msg3437"), IssuesCount);
            }

            return Resources.Strings.Default_aspx.msg3438;
        }
    }
    public string IssueTooltip
    {
        get
        {

            if (this.IsCurruptedRaid)
            {
                return Resources.Strings.Default_aspx.msg3634;
            }

            return Resources.Strings.Default_aspx.msg3288;
        }
    }
    /// <summary>
    /// Custom format "# ##0" puts a literal space before the last three digits, e.g. 12345 becomes
    /// "12 345". smartInfo is not checked for null.
    /// </summary>
    public string SmartUptime
    {
        get
        {
            if (dInfo != null)
            {
                return dInfo.smartInfo.diskUptime().ToString("# ##0") + " " + Resources.Strings.Default_aspx.msg0917;
            }
            return "";
        }
    }
    public string SmartPowerCycleCount
    {
        get
        {
            if (dInfo != null)
            {
                return dInfo.smartInfo.diskPowerCycles().ToString("# ##0");
            }
            return "";
        }
    }
    public string SmartSSDHealth
    {
        get
        {
            if (dInfo != null)
            {
                if (dInfo.smartInfo.ssdHealthLevel() < 0)
                {
                    return "--";
                }
                return dInfo.smartInfo.ssdHealthLevel().ToString() + "%";
            }
            return "";
        }
    }
    public string SmartFirmware
    {
        get
        {
            if (dInfo != null)
            {
                return dInfo.smartInfo.diskFirmwareRev();
            }
            return "";
        }
    }
    /// <summary>
    /// Fills the msg3505 pattern with the group name in place of the file system string used in
    /// SubStringInfo.
    /// </summary>
    public string SizeLabel
    {
        get
        {
            return Tools.sprintf(LocalizeString.Invoke("msg3505"), this.GroupName, this.DiskSizeStr);
        }
    }
    /// <summary>
    /// Reports the recursive child count and the total size, using 0 bytes when there is no disk.
    /// </summary>
    public string SmartDetails
    {
        get
        {
            return Tools.sprintf(LocalizeString.Invoke("msg3436"), ChildrenCount, StringExtension.StringFromSize(dInfo == null ? 0UL : dInfo.size, true));
        }
    }
    public string FreeSizeStr
    {
        get { return dInfo != null ? StringExtension.StringFromSize(dInfo.freeSize, true) : ""; }
    }
    public string rawLabel
    {
        get { return dInfo != null ? dInfo.label : ""; }
    }
    public string DiskSizeStr
    {
        get { return dInfo != null ? StringExtension.StringFromSize(dInfo.size, true) : ""; }
    }
    public string Serial
    {
        get { return dInfo != null ? dInfo.serial : ""; }
    }
    /// <summary>
    /// RAID sets and disks without a DOS path sort by label, and all others by DOS path. dInfo must
    /// be non-null here.
    /// </summary>
    public string SortString
    {
        get
        {
            if (dInfo.VolumeDosPath == null || this.GroupOrder == DiskTypeGroup.DTGRaids) { return dInfo.label; }
            return dInfo.VolumeDosPath;
        }
    }
    public string SizeString
    {
        get { return dInfo != null ? StringExtension.StringFromSize(dInfo.size, true) : ""; }
    }
    /// <summary>
    /// A disk whose free size equals its total size shows only the total. Otherwise the msg3443
    /// pattern shows both total and free sizes.
    /// </summary>
    public string SizeInfo
    {
        get
        {
            if (dInfo == null)
            {
                return DiskSizeStr;
            }
            if (dInfo.size == dInfo.freeSize)
            {
                return DiskSizeStr;
            }
            return Tools.sprintf(LocalizeString.Invoke("msg3443"), DiskSizeStr, FreeSizeStr);
        }
    }
    /// <summary>
    /// Each of the four reads of vaultStats rebuilds the tuple from the model. The byte count is
    /// cast from long to ulong before it is turned into a size string.
    /// </summary>
    public string VaultStatsLabel
    {
        get
        {
            return Tools.sprintf(LocalizeString.Invoke("msg0673"), vaultStats.Item1,vaultStats.Item2, vaultStats.Item3, StringExtension.StringFromSize((ulong)vaultStats.Item4, true));
        }
    }
}
