/*
 * Wraps a NortaRo DiskInfo so WPF views can bind to it, turning the raw disk record into display
 * text, icons, group and sort keys, SMART health values, BitLocker state, vault pattern rows and
 * last-session details. The static Get hands out one wrapper per DiskInfo by looking in
 * Global.Instance.DisksList and adding new wrappers there, so views that pass the same disk share
 * one object. Most properties are recomputed from dInfo on every read. Only the vault config, the
 * extra-large icon and the SMART monitoring flag are cached in fields. Static helpers walk the
 * DiskInfo parent and child tree recursively to answer questions about a whole disk. Many getters
 * return a default when dInfo is null, but several read dInfo or its smartInfo directly and expect
 * both to be set.
 */
using AT.MIN;
using DD.Resources.Strings;
using DD.Views;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using Microsoft.WindowsAPICodePack.Shell;
using System.Runtime.InteropServices;
using NortaRo;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Media;
using static System.Net.Mime.MediaTypeNames;
using static AT.MIN.Tools;
using System.Windows.Media.Media3D;
using System.Diagnostics;
using Strings = DD.Resources.Strings.Default_aspx;

namespace DD.classes
{
    public partial class DiskInfoWrapper : DependencyObject, INotifyPropertyChanged
    {
        public DetailInfoWindow InfoWindow;

        /// <summary>
        /// Cached vault configuration of the wrapped disk; the dInfo setter refills it and VC fills
        /// it lazily if it is still null.
        /// </summary>
        VaultConfig _vc = null;
        DiskInfo _dInfo = null;
        /// <summary>
        /// Holds the first icon that ImageExtraLarge resolves, so the shell is only queried once;
        /// setting dInfo later does not clear it.
        /// </summary>
        ImageSource imageExtraLarge;
        bool isExpanded = true;
        /// <summary>
        /// Three-state cache of the monitoring flag: null means the registry list has not confirmed
        /// this disk yet, so the getter reads the registry again on each call.
        /// </summary>
        bool? _isSmartMonitoring;
        public Visibility GroupVisible { get; set; }
        public List<DiskInfoWrapper> RootObjects { get; set; }
        /// <summary>
        /// Win32 GetFileAttributes returns the attribute bits, or 0xFFFFFFFF (uint.MaxValue) when
        /// the path cannot be queried; the two helpers below test for that value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetFileAttributes(string lpFileName);

        /// <summary>
        /// Reports FSTypeUknown instead of throwing when no disk is wrapped.
        /// </summary>
        public NortaRo.FSType fsType
        {
            get
            {
                if(dInfo != null)
                    return dInfo.fsType;
                return NortaRo.FSType.FSTypeUknown;
                    
            }
        }

        /// <summary>
        /// Paths that already begin with a double backslash (UNC or already prefixed) are passed as
        /// they are; any other path gets the \\?\ prefix so Win32 skips its usual path
        /// normalisation and length limit. True only when the call succeeds and the Directory bit
        /// is set.
        /// </summary>
        public static bool DirectoryExists(string path)
        {
            uint uAttrib = GetFileAttributes(path.StartsWith(@"\\") ? path : @"\\?\" + path);
            return (uAttrib != uint.MaxValue && (((System.IO.FileAttributes)uAttrib).HasFlag(FileAttributes.Directory)));
        }

        /// <summary>
        /// Same lookup as DirectoryExists, but true only for an existing entry whose Directory bit
        /// is clear, so a folder at the path gives false.
        /// </summary>
        public static bool FileExists(string path)
        {
            uint uAttrib = GetFileAttributes(path.StartsWith(@"\\") ? path : @"\\?\" + path);
            return (uAttrib != uint.MaxValue && (!((System.IO.FileAttributes)uAttrib).HasFlag(FileAttributes.Directory)));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the registered wrapper whose dInfo equals the disk; if none exists a new one is
        /// built, and isCustomFolder is only applied in that case. A null or removed disk gets a
        /// new wrapper that is not added to the list, so each such call returns a different object.
        /// Any exception during construction makes the method return null.
        /// </summary>
        public static DiskInfoWrapper Get(DiskInfo disk, bool isCustomFolder = false)
        {
            DiskInfoWrapper diw = Global.Instance.DisksList.Find(x => x.dInfo == disk);
            if (diw == null)
            {
                try
                {
                    diw = new DiskInfoWrapper();
                    diw.dInfo = disk;
                    diw.IsCustomFolder = isCustomFolder;
                    diw.IsExpanded = true;
                    // Only live disks are registered, so later Get calls for the same DiskInfo
                    // reuse this wrapper.
                    if(disk != null && !disk.removed())
                        Global.Instance.DisksList.Add(diw);
                } catch
                {
                    return null;
                }
            }

            return diw;
        }

        public CustomFolder customFolder { get; set; }

        public bool IsCustomFolder { get; set; }

        public bool IsSelected { get; set; }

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
        /// Starts from the disk's own hidden flag, but mounted images (plain or cue) that are not
        /// system disks are always shown.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                if(dInfo == null)
                    return false;
                bool isHidden = dInfo.isHidden;
                if(dInfo.diskType == NortaRo.DiskType.kDiskTypeImage || dInfo.diskType == NortaRo.DiskType.kDiskTypeImageCue)
                    if (!dInfo.isSystem()) isHidden = false;


                return isHidden;
            }
        }
        
        /// <summary>
        /// Lazily loads the vault configuration when the cache is empty; a value set here stays
        /// until dInfo is assigned again.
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
            set
            {
                _vc = value;
            }
        }

        public DiskInfo dInfo
        {
            get
            {
                return _dInfo;
            }
            set
            {
                _dInfo = value;

                // Clearing the cache before reloading means a new disk never keeps the vault
                // config of the previous one, even when the new value is null.
                _vc = null;
                if(_dInfo != null)
                {
                    _vc = _dInfo.vaultConf;
                }
            }
        }

        public string Label
        {
            get
            {
                if (dInfo == null)
                    return "";
                if(dInfo.parents.Length == 0)
                    return dInfo.label;

                var firstParent = dInfo.parents.First();
                return dInfo.label;
            }
        }

        /// <summary>
        /// Uses the disk's own SMART status; when the disk has no SMART data (for example a
        /// partition), it falls back to the first entry of allParents, and returns Unknown when
        /// neither has data.
        /// </summary>
        public SmartStatus SmartStatus
        {
            get
            {
                if (dInfo == null)
                    return NortaRo.SmartStatus.Unknown;
                if(dInfo.smartInfo is null)
                {
                    if (dInfo.allParents.Count() > 0 && dInfo.allParents[0].smartInfo != null)
                        return dInfo.allParents[0].smartInfo.status();
                    else
                        return NortaRo.SmartStatus.Unknown;
                }
                return dInfo.smartInfo.status();
            }
        }
        public bool IsInternal()
        {
            return IsInternal(dInfo);
        }
        /// <summary>
        /// A physical disk counts as internal. For any other type only the first parent is checked,
        /// recursively, because the loop returns on its first pass; a disk with no parents gives
        /// false.
        /// </summary>
        public static bool IsInternal(DiskInfo diskInfo)
        {
            if (diskInfo.diskType == DiskType.kDiskTypePhysical)
            {
                return true;
            }
            foreach (DiskInfo parent in diskInfo.parents)
            {
                return IsInternal(parent);
            }
            return false;
        }

        public bool HasBitlockerPartitions()
        {
            return HasBitlockerPartitions(dInfo);
        }
        /// <summary>
        /// True if this disk or any descendant reports BitLocker as Encrypted or Locked. Each
        /// visited node goes through Get, so the walk also registers wrappers for the children it
        /// reaches, and each check runs a shell property query.
        /// </summary>
        public static bool HasBitlockerPartitions(DiskInfo dInfo)
        {
            DiskInfoWrapper diw = Get(dInfo);
            if (diw != null)
            {
                if (diw.BitLocker == BitLockerState.Encrypted
                    || diw.BitLocker == BitLockerState.Locked)
                    return true;
            }
            foreach (DiskInfo child in dInfo.children)
                if (HasBitlockerPartitions(child))
                    return true;
            return false;
        }

        public bool HasSystemPartitions()
        {
            return HasSystemPartitions(dInfo);
        }


        /// <summary>
        /// Depth-first search that stops at the first disk in the subtree marked as system or boot.
        /// </summary>
        public static bool HasSystemPartitions(DiskInfo diskInfo)
        {
            if (diskInfo.isSystem() || diskInfo.isBoot())
                return true;

            foreach (var child in diskInfo.children)
            {
                if (HasSystemPartitions(child))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasRaid()
        {
            return HasRaid(dInfo);
        }

        /// <summary>
        /// A disk counts as RAID when its bit from BaseDiskListView.diskMask lies inside RAID_MASK;
        /// children are searched depth-first until one matches.
        /// </summary>
        public static bool HasRaid(DiskInfo diskInfo)
        {
            if (BaseDiskListView.RAID_MASK.HasFlag(BaseDiskListView.diskMask(diskInfo)))
                return true;

            foreach (var child in diskInfo.children)
            {
                if (HasRaid(child))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasSSH()
        {
            return HasSSH(dInfo);
        }

        /// <summary>
        /// Depth-first search for any disk in the subtree with the isSSH flag.
        /// </summary>
        public static bool HasSSH(DiskInfo diskInfo)
        {
            if (diskInfo.isSSH)
                return true;

            foreach (var child in diskInfo.children)
            {
                if (HasSSH(child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each check below can only rule the disk out; true is reached only when none of them
        /// applies. dInfo must be set, because the first line reads it without a null check.
        /// </summary>
        public unsafe bool isGprDisk
        {
            get
            {
                if(!dInfo.hasTSKFS)
                    return false;

                if (dInfo.isSSH || BaseDiskListView.RAID_MASK.HasFlag(BaseDiskListView.diskMask(dInfo)))
                    return false;

                if(BitLocker == BitLockerState.Encrypted || BitLocker == BitLockerState.Locked || dInfo.diskType == NortaRo.DiskType.kDiskTypeVHD)
                    return false;

                // A root disk qualifies only if it has image info. For a disk below a root, the
                // root's own result is computed recursively, and the disk is excluded only when
                // the root fails and the disk itself has no image info.
                if (dInfo.rootParent == dInfo)
                {
                    if (dInfo.imgInfo == null) //not image support 
                        return false;
                }
                else
                {
                    DiskInfoWrapper di = DiskInfoWrapper.Get(dInfo.rootParent);
                    if (di != null && !di.isGprDisk && dInfo.imgInfo == null) //not image support 
                        return false;
                }

                // Disks whose parent physical disk has a last RAID child are excluded.
                if (dInfo.disk.lastChildRaid != null)
                    return false;

                return true;
            }
        }
        
        /// <summary>
        /// Needs both the isGprDisk checks and a disk kind whose mask bit falls inside GPR_MASK.
        /// </summary>
        public bool IsGPRAvailable
        {
            get
            {
                if (!isGprDisk)
                    return false;

                return BaseDiskListView.GPR_MASK.HasFlag(BaseDiskListView.diskMask(dInfo));
            }
        }

        /// <summary>
        /// For a mounted volume the state comes from the shell property
        /// System.Volume.BitLockerProtection. Any failure of that query falls through to
        /// NotEncrypted. A VHD without a DOS path is treated as protected, and its state depends on
        /// whether it has been opened.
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
                            int? isEnableBitLocker = (ShellObject.FromParsingName(dInfo.VolumeDosPath).Properties.GetProperty("System.Volume.BitLockerProtection")
                                as Microsoft.WindowsAPICodePack.Shell.PropertySystem.ShellProperty<int?>).Value;
                            // The values 1, 3, 5 and 8 are mapped to Encrypted and 6 to Locked;
                            // every other value, including null, ends at NotEncrypted below.
                            if (isEnableBitLocker == 1 || isEnableBitLocker == 3 || isEnableBitLocker == 5 || isEnableBitLocker == 8)
                            {
                                return BitLockerState.Encrypted;
                            }
                            if (isEnableBitLocker == 6)
                            {
                                return BitLockerState.Locked;
                            }
                        }
                        catch(RuntimeWrappedException) { }
                        catch (Exception) { }
                    } else if (dInfo.diskType == DiskType.kDiskTypeVHD)
                    {
                        // An unopened VHD reports Locked, so UnlockBitLocker takes its password
                        // branch for it.
                        if(!dInfo.isBitlockerOpened)
                        {
                            return BitLockerState.Locked;
                        }
                        return BitLockerState.Encrypted;
                    }

                }
                return BitLockerState.NotEncrypted;
            }
        }

        /// <summary>
        /// Does nothing unless BitLocker currently reports Locked. A volume with a DOS path is
        /// handed to the Windows unlock tool; otherwise the user is asked for a password that is
        /// passed to dInfo.openBitlocker.
        /// </summary>
        public void UnlockBitLocker()
        {
            if (dInfo is null)
                return;
            if (BitLocker == BitLockerState.Locked)
            {
                if (dInfo.VolumeDosPath != null)
                {
                    bool isOk = true;
                    try
                    {
                        // Windows 7 (version 6.1) uses BdeUnlockWizard.exe and later versions use
                        // bdeunlock.exe, each started with the volume path as its argument.
                        if (IsWindows7)
                            Process.Start("BdeUnlockWizard.exe", dInfo.VolumeDosPath);
                        else
                            Process.Start("bdeunlock.exe", dInfo.VolumeDosPath);
                    } catch(RuntimeWrappedException ex)
                    {
                        isOk = false;
                        Logger.Info($"UnlockBitLocker RuntimeWrappedException: {ex.Message}");
                    }
                    catch(Exception ex)
                    {
                        isOk = false;
                        Logger.Info($"UnlockBitLocker Exception: {ex.Message}");
                    }
                    
                    // Runs only when starting the tool threw. It logs whether this is a server
                    // edition and whether bdeunlock.exe exists in the system folder.
                    if (!isOk)
                    {
                        bool isWindowsServer = Utils.IsWindowsServer();
                        Logger.Info($"IsWindowsServer - {isWindowsServer}");
                        var pathToBdeunlock = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "bdeunlock.exe");
                        Logger.Info($"Check for exist bdeunlock - {pathToBdeunlock}");
                        if (!Path.Exists(pathToBdeunlock))
                        {
                            Logger.Info($"{pathToBdeunlock} - not exist");
                            // Warns that the unlock tool is missing; answering No opens a support
                            // mail link and leaves the method, while Yes just continues and
                            // returns.
                            if (CustomMessageBox.ShowHtmlYesNo(Strings.msg3821, Strings.msg3830, Strings.msgok, Strings.msg0258, MessageBoxImage.Warning) == MessageBoxResult.No)
                            {
                                Utils.OpenUrl("mailto:help@support.example");
                                return;
                            }
                        }
                    }
                } else
                {
                    // A recovery-key identifier stored in extraInfo, when present, names the
                    // volume in the prompt and is the key under which a remembered password is
                    // saved.
                    string? identifier = null;
                    if(dInfo.extraInfo.TryGetValue("ExtraBitlockerRecoveryKey", out object? _identifier))
                    {
                        identifier = _identifier as string;
                    }
                    // The prompt text falls back to the disk label when no identifier is stored.
                    string displayVolumeName = sprintf(NortaRo.Localizer.LocalizeString.Invoke("msg3787"), identifier ?? dInfo.label);
                    bool rememberKey = false;
                    // A null result means the user cancelled, and nothing further happens.
                    string pswd = Utils.AskPasswordDialog(Strings.msg3788, displayVolumeName, new string[] { Strings.msgok, Strings.msgcancel }, out rememberKey, true);
                    if (pswd != null)
                    {
                        if (dInfo.openBitlocker(pswd) == DDBitlockerStatus.OK)
                        {
                            if (rememberKey)
                            {
                                // The password is stored only after it has opened the volume and
                                // the user ticked remember; without an identifier it is stored
                                // under diskUID.
                                DiskInfo.saveBitLockerWithIdentifier(identifier ?? dInfo.diskUID, pswd);
                            }
                        }
                        else
                        {
                            CustomMessageBoxWindow dlg = new CustomMessageBoxWindow(
                                Strings.msg3819,
                                Strings.msg3818,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning, true);
                            dlg.OkButtonText = Strings.msgok;
                            // The overlay is shown only while the modal warning is open and is
                            // hidden again after ShowDialog returns.
                            Global.Instance.OverlayVisible = true;
                            dlg.ShowDialog();
                            Global.Instance.OverlayVisible = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a sort key of the group name followed by a DOS path. It uses the disk's own path,
        /// else the first path among all children or, when there are no children, among all
        /// parents, else the first path among the physical disk's children. Example: a partition
        /// mounted at C:\ in the partitions group gives "DTGPartitionsC:\".
        /// </summary>
        public string VolumePath
        {
            get
            {
                if(dInfo == null)
                    return null;

                if (dInfo.VolumeDosPath != null)
                    return $"{GroupOrder}{dInfo.VolumeDosPath}";

                // Parents are searched only when the disk has no children at all; a disk whose
                // children all lack a path skips straight to the physical disk search.
                if (dInfo.allChildren.Count() > 0)
                {
                    foreach (var child in dInfo.allChildren)
                    {
                        if (child.VolumeDosPath != null)
                            return $"{GroupOrder}{child.VolumeDosPath}";
                    }
                } 
                else if (dInfo.allParents.Count() > 0)
                {
                    foreach (var parent in dInfo.allParents)
                    {
                        if (parent.VolumeDosPath != null)
                            return $"{GroupOrder}{parent.VolumeDosPath}";
                    }
                }

                if(dInfo.disk != null)
                    foreach (var child in dInfo.disk.allChildren)
                    {
                        if (child.VolumeDosPath != null)
                            return $"{GroupOrder}{child.VolumeDosPath}";
                    }
                // Disks without any path found still get a key within their group, with the
                // constant suffix ZZZZ.
                return $"{GroupOrder}ZZZZ";
            }
        }

        /// <summary>
        /// A top-level disk with a known bus shows the bus text; partitions and other child disks
        /// show their file system type name.
        /// </summary>
        public string FileSystemString
        {
            get
            {
                if (dInfo == null)
                    return "";

                if (dInfo.parents.Count() == 0 && dInfo.bus != null)
                    return dInfo.bus;
                return dInfo.fsType.ToString();
            }
        }

        /// <summary>
        /// Combines FileSystemString and the size through the msg3505 template. MBR disks with no
        /// bus show only the size.
        /// </summary>
        public string SubStringInfo
        {
            get
            {
                if (dInfo == null)
                    return "";

                var size = sprintf(Localizer.LocalizeString("msg3505"), FileSystemString, DiskSizeStr);
                if(dInfo.fsType == FSType.FSTypeMBR && dInfo.bus is null)
                    size = DiskSizeStr;
                // A top-level disk with children gets a trailing comma and space after its size.
                if (dInfo.allParents.Count() == 0 && dInfo.allChildren.Count() > 0)
                    size = size+", ";
                // Child disks wrap the text in the msg3013 template and add a trailing space.
                if (dInfo.allParents.Count() > 0)
                    return sprintf(Localizer.LocalizeString("msg3013"), size) + " ";
                return size;
            }
        }

        /// <summary>
        /// Top-level disks with children show a child count through msg3012; child disks show the
        /// first parent's label. This getter reads dInfo without a null check.
        /// </summary>
        public string UnderLineSubStringInfo
        {
            get
            {
                if (dInfo.allParents.Count() == 0 && dInfo.allChildren.Count() > 0)
                    return sprintf(Localizer.LocalizeString("msg3012"), dInfo.allChildren.Count().ToString());
                if (dInfo.allParents.Count() > 0)
                        return dInfo.allParents[0].label;
                return "";
            }
        }

        /// <summary>
        /// Asks the shell for the jumbo icon of the mounted volume each time it is read, and falls
        /// back to the built-in drive bitmap when there is no path or no icon.
        /// </summary>
        public ImageSource ImageJumbo
        {
            get
            {
                if (dInfo == null)
                    return null;
                if (dInfo != null && dInfo.VolumeDosPath != null)
                {
                    var icon = IconReader.GetPathJumboIcon(dInfo.VolumeDosPath);
                    if (icon != null)
                    {
                        var imageSource = icon.Icon2ImageSource();
                        if (imageSource != null)
                            return imageSource;
                    }

                }
                return DD.Properties.Resources.DriveIcon.ImageSourceFromBitmap();
            }
        }

        public ImageSource ImageExtraLarge
        {
            get
            {
                // Returns the cached icon without checking whether dInfo has changed since it was
                // stored.
                if (imageExtraLarge != null)
                    return imageExtraLarge;

                if (dInfo == null)
                    return null;
                if (dInfo != null && dInfo.VolumeDosPath != null)
                {
                    var icon = IconReader.GetPathExtraLargeIcon(dInfo.VolumeDosPath);
                    if (icon != null)
                    {
                        imageExtraLarge = icon.Icon2ImageSource();
                        if (imageExtraLarge != null)
                            return imageExtraLarge;
                    }

                }
                imageExtraLarge = DD.Properties.Resources.DriveIcon.ImageSourceFromBitmap();
                return imageExtraLarge;
            }
        }

        /// <summary>
        /// Same lookup as ImageJumbo at the normal icon size, also with no caching.
        /// </summary>
        public ImageSource Image
        {
            get
            {
                if (dInfo == null)
                    return null;
                if (dInfo != null && dInfo.VolumeDosPath != null)
                {
                    var icon = IconReader.GetPathIcon(dInfo.VolumeDosPath);
                    if (icon != null)
                    {
                        var imageSource = icon.Icon2ImageSource();
                        if (imageSource != null)
                            return imageSource;
                    }

                }
                return DD.Properties.Resources.DriveIcon.ImageSourceFromBitmap();
            }
        }

        /// <summary>
        /// A non-negative physical number is used directly. Otherwise a partition returns its group
        /// value cast to int, and other child disks take their first parent's physical number.
        /// Disks with no parents return their own negative number.
        /// </summary>
        public int PhysicalNumber
        {
            get
            {
                if (dInfo == null)
                    return -1;
                if (dInfo.physicalNumber >= 0)
                    return dInfo.physicalNumber;

                if (dInfo.parents.Length > 0)
                {
                    var parent = dInfo.parents.First();
                    if (dInfo.diskType == NortaRo.DiskType.kDiskTypePartition)
                        return (int)GroupOrder;
                    return parent.physicalNumber;
                }
                return dInfo.physicalNumber;
            }
        }

        /// <summary>
        /// Maps each disk type to one of the UI groups; any type not listed, and a null disk, fall
        /// into DTGOthers. GroupNames, GroupName, VolumePath, PhysicalNumber and order all depend
        /// on this mapping.
        /// </summary>
        public DiskTypeGroup GroupOrder
        {
            get
            {
                if (dInfo == null)
                    return DiskTypeGroup.DTGOthers;
                if (dInfo.diskType == NortaRo.DiskType.kDiskTypePhysical ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeFloppy ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeCdRom)
                    return DiskTypeGroup.DTGHardwareDisks;
                if (dInfo.diskType == NortaRo.DiskType.kDiskTypeImage ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeImageCue)
                    return DiskTypeGroup.DTGMountedImages;
                if (dInfo.diskType == NortaRo.DiskType.kDiskTypeLogicalVolume ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeVHD ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeVHDX ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeBitLockerVolume || dInfo.diskType == NortaRo.DiskType.kDiskTypeGPT_VMDKRAID ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeThinProvisioningPool)
                    return DiskTypeGroup.DTGLogicalVolumes;
                if (dInfo.diskType == NortaRo.DiskType.kDiskTypePartition||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeScanImage ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeApfsLogicalVolume ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeScanFile ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeApfsEncryptedPartition)
                    return DiskTypeGroup.DTGPartitions;
                if (dInfo.diskType == NortaRo.DiskType.kDiskTypeLinuxLvm || dInfo.diskType == NortaRo.DiskType.kDiskTypeLinuxVolume ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeLinuxMdRaid)
                    return DiskTypeGroup.DTGRaids;


                if (dInfo.diskType == NortaRo.DiskType.kDiskTypeIOSLVM ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeIOSCoreStorage ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeIOSLockdown ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeIOSStandAlonePartition ||
                    dInfo.diskType == NortaRo.DiskType.DTIOS || dInfo.diskType == NortaRo.DiskType.DTIOSUnpaired ||
                    dInfo.diskType == NortaRo.DiskType.DTIOSBackup || dInfo.diskType == NortaRo.DiskType.DTCustomIOSBackup)
                    return DiskTypeGroup.DTGIOS;

                if (dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHphysical ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHphysical ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHpartition ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHlogicalVolume ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHLVM ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHraid ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHintegratedRAID ||
                    dInfo.diskType == NortaRo.DiskType.kDiskTypeSSHfinalVolume ||
                    dInfo.diskType == NortaRo.DiskType.DTSSH || dInfo.diskType == NortaRo.DiskType.DTSSHDisconnected ||
                    dInfo.diskType == NortaRo.DiskType.DTSSHPartition || dInfo.diskType == NortaRo.DiskType.DTSSHRAID ||
                    dInfo.diskType == NortaRo.DiskType.dtSSHNew)
                    return DiskTypeGroup.DTGSSH;

                return DiskTypeGroup.DTGOthers;
            }
        }

        /// <summary>
        /// True for a mounted plain image, or for a disk whose first parent is such an image; cue
        /// images do not count here.
        /// </summary>
        public bool IsMounted
        {
            get {
                if(dInfo == null)
                    return false;
                if(dInfo.diskType == NortaRo.DiskType.kDiskTypeImage)
                    return true;
                if(dInfo.diskType != NortaRo.DiskType.kDiskTypeImage && dInfo.parents.Count() > 0)
                {
                    var parent = dInfo.firstParent;
                    if(parent != null && parent.diskType == NortaRo.DiskType.kDiskTypeImage)
                        return true;

                }
                return false;
            }
        }

        /// <summary>
        /// Localized title for each group. GroupName below uses a different string set for the same
        /// groups, and both share msg3674 for SSH.
        /// </summary>
        public string GroupNames
        {
            get
            {
                switch (GroupOrder)
                {
                    case DiskTypeGroup.DTGHardwareDisks:
                        return Strings.msg2087;
                    case DiskTypeGroup.DTGMountedImages:
                        return Strings.msg0157;
                    case DiskTypeGroup.DTGLogicalVolumes:
                        return Strings.msg2086;
                    case DiskTypeGroup.DTGPartitions:
                        return Strings.msg2610;
                    case DiskTypeGroup.DTGRaids:
                        return Strings.msg2595;
                    case DiskTypeGroup.DTGSSH:
                        return Strings.msg3674;
                    default:
                        return Strings.msg2088;
                }
            }
        }

        public string GroupName
        {
            get
            {
                switch (GroupOrder)
                {
                    case DiskTypeGroup.DTGHardwareDisks:
                        return Strings.msg2576;
                    case DiskTypeGroup.DTGMountedImages:
                        return Strings.msg2577;
                    case DiskTypeGroup.DTGLogicalVolumes:
                        return Strings.msg2578;
                    case DiskTypeGroup.DTGPartitions:
                        return Strings.msg2579;
                    case DiskTypeGroup.DTGRaids:
                        return Strings.msg2604;
                    case DiskTypeGroup.DTGSSH:
                        return Strings.msg3674;
                    default:
                        return Strings.msg2276;
                }
            }
        }

        /// <summary>
        /// Reads VC without a null check, so it needs a wrapper with a vault configuration.
        /// </summary>
        public List<string> vaultFolders
        {
            get
            {
                return VC.folders;
            }
        }

        /// <summary>
        /// Builds a new row list on every read from two lists of VC that run in parallel, patterns
        /// and patternFlags, matched by index. Example: flags 5 set filter2file and filter2path,
        /// giving Files true, Subfolders false and Path true.
        /// </summary>
        public List<VaultPattern> vaultPatterns
        {
            get
            {
                List<VaultPattern> patterns = new List<VaultPattern>();
                for (int i = 0; i < VC.patterns.Count(); i++)
                {
                    var vp = new VaultPattern();
                    vp.index = i;
                    vp.Title = VC.patterns[i];
                    // Each flag is tested separately, so any combination of the three bits can be
                    // represented.
                    PatternFlag p = (PatternFlag)VC.patternFlags[i];
                    if ((p & PatternFlag.filter2file) == PatternFlag.filter2file)
                        vp.Files = true;
                    else
                        vp.Files = false;
                    if ((p & PatternFlag.filter2folder) == PatternFlag.filter2folder)
                        vp.Subfolders = true;
                    else
                        vp.Subfolders = false;
                    if ((p & PatternFlag.filter2path) == PatternFlag.filter2path)
                        vp.Path = true;
                    else
                        vp.Path = false;
                    // Every read subscribes PatternStateChanged to fresh rows, so a change to any
                    // row raises this wrapper's PropertyChanged.
                    vp.PropertyChanged += PatternStateChanged;
                    patterns.Add(vp);
                }
                return patterns;
            }
        }
        /// <summary>
        /// Turns the library's reference tuple into a value tuple, with all four counts zero when
        /// no statistics exist.
        /// </summary>
        public (int, int, int, long) vaultStats
        {
            get
            {
                Tuple<int, int, int, long> s = _dInfo.vaultStats;
                if (s == null)
                    return (0, 0, 0, 0);

                return (s.Item1, s.Item2, s.Item3, s.Item4);
            }

        }

        /// <summary>
        /// Takes the current PropertyChanged delegate and removes it from the event, which detaches
        /// every subscriber at once; it returns true in all cases.
        /// </summary>
        public bool isEventNull()
        {
            var handler = PropertyChanged;
            PropertyChanged -= handler;
            return true;
        }
        /// <summary>
        /// Forwards a pattern row's change as an empty property name, which WPF bindings treat as
        /// all properties changed. The row, not this wrapper, is passed as the sender.
        /// </summary>
        public void PatternStateChanged(object sender, PropertyChangedEventArgs e)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(sender, new PropertyChangedEventArgs(""));

        }

        /// <summary>
        /// Bit values stored in VaultConfig.patternFlags; see vaultPatterns for how each bit is
        /// read.
        /// </summary>
        [Flags]
        public enum PatternFlag : uint
        {
            filter2file = 1 << 0,
            filter2folder = 1 << 1,
            filter2path = 1 << 2
        };

        /// <summary>
        /// Returns the last-write time of the last session file as a short date string, or empty
        /// text when there is no disk, no file, or SessionManager cannot read stats for the
        /// session.
        /// </summary>
        public string SessionDate()
        {
            if (dInfo == null)
                return "";
            
            string path = LastSessionFile;
            if (string.IsNullOrEmpty(path))
                return "";

            if (SessionManager.shared.statForSession(path) == null)
            {
                Logger.Info("DiskInfoWrapper::SessionDate::load session error");
                return "";
            }

            var lastwritetime = System.IO.File.GetLastWriteTime(path);
            // The pattern gives a two-digit month, an unpadded day and a two-digit year; the slash
            // is replaced by the current culture's date separator.
            return lastwritetime.ToString("MM/d/yy");

        }

        /// <summary>
        /// Prefers the autosaved scan file of the disk and then the last session path found by
        /// diskUID; empty text when neither file exists. dInfo must be set.
        /// </summary>
        public string LastSessionFile
        {
            get
            {
                var path = dInfo.autosavedScanFileName;
                if (File.Exists(path))
                    return path;
                if (!string.IsNullOrEmpty(dInfo.diskUID))
                {
                    path = SessionHelper.GetLastSessionPath(dInfo.diskUID);
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        return path;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Describes the age of the last session file in a single unit. The later checks overwrite
        /// earlier ones, so the largest unit that applies wins.
        /// </summary>
        public string SessionAgo()
        {
            if (dInfo == null)
                return string.Empty;

            string path = LastSessionFile;
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (SessionManager.shared.statForSession(path) == null)
            {
                return string.Empty;
            }

            var lastwritetime = System.IO.File.GetLastWriteTime(path);

            string result = string.Empty;

            TimeSpan diff = DateTime.Now - lastwritetime;
            // Under one hour gives minutes. Example: 30 minutes ago gives "30" followed by the
            // minute word.
            if ((int)diff.TotalDays <= 1 && diff.TotalHours < 1)
            {
                result = ((int)diff.TotalMinutes).ToString() + " " + Strings.msg0919; //minute(s)
            }
            // One hour or more gives whole hours. Example: 20 hours ago gives "20" in hours,
            // because its whole day count is 0.
            if ((int)diff.TotalDays <= 1 && diff.TotalHours >= 1)
            {
                result = ((int)diff.TotalHours).ToString() + " " + Strings.msg0917; //hour(s)
            }
            // Any whole day overrides the hour text. Example: 36 hours ago first gives "36" in
            // hours and is then replaced by "1" in days.
            if ((int)diff.TotalDays > 0)
            {
                result = ((int)diff.TotalDays).ToString() + " " + Strings.msg1103; //day(s)
            }
            return result;
        }

        /// <summary>
        /// Membership of diskUID in the MonitoringDrives multi-string registry value. Only a true
        /// result is cached, so a disk that is not in the list is looked up again on the next read.
        /// </summary>
        public bool isSmartMonitoring
        {
            get
            {
                if (dInfo == null)
                    return false;

                if (!_isSmartMonitoring.HasValue)
                    if (RegistryHelper.GetMultyStringValue("MonitoringDrives").FindIndex(x => x == dInfo.diskUID) >= 0)
                    {
                        _isSmartMonitoring = true;
                    }

                return Convert.ToBoolean(_isSmartMonitoring);
            }
            // The setter reads the list fresh, adds or removes this diskUID without duplicates,
            // and always writes the whole list back. It needs dInfo to be set.
            set
            {
                var monDrives = RegistryHelper.GetMultyStringValue("MonitoringDrives");
                _isSmartMonitoring = value;
                var index = monDrives.FindIndex(x => x == dInfo.diskUID);
                if (value)
                {
                    if (index < 0)
                    {
                        monDrives.Add(dInfo.diskUID);
                    }
                }
                else
                {
                    if (index >= 0)
                        monDrives.RemoveAt(index);
                }
                // Saved even when nothing changed, so the registry value always matches the list
                // just read.
                RegistryHelper.SaveMultyStringValue(monDrives, "MonitoringDrives");
            }
        }

        /// <summary>
        /// Builds up to three lines: SSD health, uptime in hours and the power cycle count. Empty
        /// text when there is no SMART data.
        /// </summary>
        public string DriveInfo
        {
            get
            {
                if (dInfo == null || dInfo.smartInfo == null)
                    return "";

                string text = "";

                // The SSD health line appears only for a positive level.
                if (dInfo.smartInfo.ssdHealthLevel() > 0)
                {
                    text = Strings.msg0799 + " " + dInfo.smartInfo.ssdHealthLevel().ToString() + "% \n";
                }

                // The uptime is followed by the same hour word that SessionAgo uses.
                text += Strings.msg0340 + " " + dInfo.smartInfo.diskUptime().ToString() + " " + Strings.msg0917 + "\n";

                text += Strings.msg0798 + " " + dInfo.smartInfo.diskPowerCycles().ToString();


                return text;
            }
        }

        /// <summary>
        /// A temperature at or below -1000 means no reading and is shown as "--".
        /// </summary>
        public string DriveTemp
        {
            get
            {
                if (dInfo == null || dInfo.smartInfo == null || dInfo.smartInfo.diskTemperature() <= -1000)
                {
                    return "--";
                }

                // The default for TempFormat comes from the region: 1 for non-metric regions and 0
                // for metric ones. A stored non-zero value picks Fahrenheit.
                var metric = Convert.ToInt32(!System.Globalization.RegionInfo.CurrentRegion.IsMetric);
                bool isFahrenheit = Convert.ToBoolean(RegistryHelper.GetIntValue("TempFormat", metric));


                string temper = dInfo.smartInfo.diskTemperature().ToString() + "°C";
                if (isFahrenheit)
                {
                    // Celsius times 1.8 plus 32, truncated to an int. Example: 40 °C gives 104 °F.
                    temper = ((int)((dInfo.smartInfo.diskTemperature() * 1.8) + 32)).ToString() + "°F";
                }

                return temper;
            }
        }

        /// <summary>
        /// Same conversion as DriveTemp, but only a degree sign is added, without the unit letter.
        /// </summary>
        public string SmartTemp
        {
            get
            {
                if (dInfo == null || dInfo.smartInfo == null || dInfo.smartInfo.diskTemperature() <= -1000)
                {
                    return "--";
                }

                string result = dInfo.smartInfo.diskTemperature().ToString() + "°";
                var metric = Convert.ToInt32(!System.Globalization.RegionInfo.CurrentRegion.IsMetric);
                if (Convert.ToBoolean(RegistryHelper.GetIntValue("TempFormat", metric)))
                {
                    result = ((int)((dInfo.smartInfo.diskTemperature() * 1.8) + 32)).ToString() + "°";
                }
                return result;
            }
        }

        /// <summary>
        /// Counts SMART issues on the disk itself or, when the disk has no SMART data, on its first
        /// parent if that parent's SMART is capable. Returns 0 when the disk is not SMART capable.
        /// </summary>
        public int IssuesCount
        {
            get
            {
                if (dInfo == null)
                    return 0;
                if (dInfo.smartInfo is null && dInfo.allParents.Count() > 0 && dInfo.allParents[0].smartInfo != null && dInfo.allParents[0].smartInfo.IsCapable())
                    return issuesCount(dInfo.allParents[0].smartInfo);
                if (dInfo.smartInfo is null || !dInfo.smartInfo.IsCapable())
                    return 0;
                return issuesCount(dInfo.smartInfo);
            }
        }
        
        /// <summary>
        /// Adds one for each attribute in Warning or Critical state; a null wrapper or a null
        /// attribute list gives 0.
        /// </summary>
        private int issuesCount(SmartInfoWrapper siw)
        {
            var cnt = 0;
            if (siw == null || siw.smartAttributes() == null)
                return cnt;
            foreach (SmartInfoAttribute a in siw.smartAttributes())
            {
                if (a.Status == SmartStatus.Warning)
                    cnt++;
                if (a.Status == SmartStatus.Critical)
                    cnt++;
            }
            return cnt;
        }

        public int ChildrenCount
        {
            get
            {
                if (dInfo != null)
                    return dInfo.allChildren.Count();
                return 0;
            }
        }

        /// <summary>
        /// Sum of the group value and PhysicalNumber, so disks in the same group are ordered by
        /// their physical number.
        /// </summary>
        public int order
        {
            get
            {
                return (int)GroupOrder + PhysicalNumber;
            }
        }

        /// <summary>
        /// Returns the wrapper itself, so a binding can reach the whole object through this
        /// property.
        /// </summary>
        public object RepresentedObject
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Always Collapsed for this wrapper.
        /// </summary>
        public Visibility isNewPartition
        {
            get
            {
                return Visibility.Collapsed;
            }
        }

        public DiskType DiskType
        {
            get
            {
                if (dInfo != null)
                    return dInfo.diskType;
                return NortaRo.DiskType.kDiskTypeUnknown;
            }
        }
        /// <summary>
        /// Casts the numeric SSD health status to SmartStatus. It reads smartInfo without a null
        /// check.
        /// </summary>
        public SmartStatus SmartSSDHealthStatus
        {
            get
            {
                if (dInfo != null)
                    return (SmartStatus)dInfo.smartInfo.ssdHealthStatus();
                return NortaRo.SmartStatus.Unknown;
            }
        }
        public SmartStatus SmartTempStatus
        {
            get
            {
                if (dInfo != null && dInfo.smartInfo != null)
                    return dInfo.smartInfo.temperatureStatus();
                return NortaRo.SmartStatus.Unknown;
            }
        }

        /// <summary>
        /// True only if extraInfo has the SSD key and its stored value unboxes to true; the value
        /// must be a bool.
        /// </summary>
        public bool IsSSD
        {
            get
            {
                return dInfo != null && (dInfo.extraInfo.ContainsKey("ExtraInfoSSDKey") && (bool)dInfo.extraInfo["ExtraInfoSSDKey"]);
            }
        }

        public bool IsOverHeating
        {
            get
            {
                return SmartTempStatus == NortaRo.SmartStatus.Critical;
            }
        }

        /// <summary>
        /// A corrupted RAID counts as an issue even when there are no SMART warnings.
        /// </summary>
        public bool HasIssue
        {
            get
            {
                return dInfo != null && (IssuesCount > 0 || dInfo.isCorruptedRaid);
            }
        }

        /// <summary>
        /// Same test as the issue count: true only when at least one SMART issue exists.
        /// </summary>
        public bool SmartEnabled
        {
            get
            {
                return IssuesCount > 0;
            }
        }

        public bool IsCurruptedRaid
        {
            get
            {
                return dInfo != null && dInfo.isCorruptedRaid;
            }
        }

        public bool IsActiveVC
        {
            get
            {
                return VC.isActive;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return dInfo != null && dInfo.isReadOnly; ;
            }
        }

        public bool IsProtected
        {
            get
            {
                return dInfo != null && dInfo.isProtected;
            }
        }
        public bool IsEncrypted
        {
            get
            {
                return dInfo != null && dInfo.isEncrypted;
            }
        }

        public bool CanProtected
        {
            get
            {
                return dInfo != null && dInfo.canProtected && !dInfo.isReadOnly;
            }
        }

        public bool HaveDatabase
        {
            get
            {
                return dInfo != null && dInfo.haveDataBase();
            }
        }

        public bool CanQuickScan
        {
            get
            {
                return dInfo != null && dInfo.canQuickScan;
            }
        }

        /// <summary>
        /// Windows 7 is version 6.1; UnlockBitLocker uses this test to choose its unlock tool.
        /// </summary>
        public bool IsWindows7
        {
            get
            {
                return (Environment.OSVersion.Version.Major == 6 & Environment.OSVersion.Version.Minor == 1 );
            }
        }

        /// <summary>
        /// Overheating takes priority over the issue count text.
        /// </summary>
        public string IssueString
        {
            get
            {
                if (IsOverHeating)
                    return Strings.msg3438; //"Overheating";
                return sprintf(Localizer.LocalizeString("msg3437"), IssuesCount);
            }
        }

        public string IssueTooltip
        {
            get
            {
                if (IsCurruptedRaid)
                    return Strings.msg3634;
                return Strings.msg3288;
            }
        }


        /// <summary>
        /// The "# ##0" format groups thousands with a literal space, so 12345 hours gives "12 345".
        /// It reads smartInfo without a null check.
        /// </summary>
        public string SmartUptime
        {
            get
            {
                if (dInfo != null)
                    return dInfo.smartInfo.diskUptime().ToString("# ##0") + " " + Strings.msg0917;
                return "";
            }
        }

        public string SmartPowerCycleCount
        {
            get
            {
                if (dInfo != null)
                    return dInfo.smartInfo.diskPowerCycles().ToString("# ##0");
                return "";
            }
        }

        /// <summary>
        /// A negative health level means unknown and is shown as "--".
        /// </summary>
        public string SmartSSDHealth
        {
            get
            {
                if (dInfo != null)
                {
                    if (dInfo.smartInfo.ssdHealthLevel() < 0)
                        return "--";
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
        /// Puts the group name and the size into the msg3505 template, the same template
        /// SubStringInfo uses for the file system.
        /// </summary>
        public string SizeLabel
        {
            get
            {
                return sprintf(Localizer.LocalizeString("msg3505"), GroupName, DiskSizeStr);
            }
        }

        /// <summary>
        /// Fills the msg3436 template with the number of all children and the formatted disk size,
        /// with size 0 when no disk is wrapped.
        /// </summary>
        public string SmartDetails
        {
            get
            {
                return sprintf(Localizer.LocalizeString("msg3436"),
                    ChildrenCount,
                    (dInfo != null ? dInfo.size : 0).StringFromSize());
            }
        }
        
        public string FreeSizeStr
        {
            get
            {
                if (dInfo != null)
                {
                    return dInfo.freeSize.StringFromSize();
                }
                return "";
            }
        }

        public string rawLabel { 
            get
            {
                if (dInfo != null)
                {
                    return dInfo.label;
                }
                return "";
            }
        }

        public string DiskSizeStr
        {
            get
            {
                if (dInfo != null)
                {
                    return dInfo.size.StringFromSize();
                }
                return "";
            }
        }

        public string Serial
        {
            get
            {
                if (dInfo != null)
                {
                    return dInfo.serial;
                }
                return "";
            }
        }

        /// <summary>
        /// RAID groups and volumes without a DOS path sort by label; every other volume sorts by
        /// its path. dInfo must be set.
        /// </summary>
        public string SortString
        {
            get
            {
                if (dInfo.VolumeDosPath is null || GroupOrder == DiskTypeGroup.DTGRaids)
                    return dInfo.label;
                
                return dInfo.VolumeDosPath;
            }
        }

        public string SizeString
        {
            get
            {
                if (dInfo != null)
                {
                    return dInfo.size.StringFromSize();
                }
                return "";
            }
        }

        /// <summary>
        /// When the size equals the free size only the size is shown; otherwise the size and free
        /// space go into the msg3443 template.
        /// </summary>
        public string SizeInfo
        {
            get
            {
                if (dInfo == null || dInfo.size == dInfo.freeSize)
                {
                    return DiskSizeStr; // SizeString;
                }

                return sprintf(Localizer.LocalizeString("msg3443"), DiskSizeStr, FreeSizeStr);
            }
        }

        /// <summary>
        /// Fills msg0673 with the three counts and the byte total. The total is cast to ulong for
        /// StringFromSize, and each item reads vaultStats again.
        /// </summary>
        public string VaultStatsLabel
        {
            get
            {
                return sprintf(Localizer.LocalizeString("msg0673"),
                    vaultStats.Item1,
                    vaultStats.Item2,
                    vaultStats.Item3,
                    ((ulong)vaultStats.Item4).StringFromSize());
            }
        }
    }
}
