using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using NortaRo;

/// <summary>
/// The quick scan: the files a readable file system lists, live and deleted, read through The
/// Sleuth Kit's directory walk. Each file becomes a result that keeps its metadata address, so
/// AbstractFileSystem.ReadFile reads it back through the file system.
/// </summary>
internal partial class Module1
{
    // libtsk's directory walk (tsk/fs/tsk_fs.h).
    private const uint TskDirWalkAlloc = 0x01;
    private const uint TskDirWalkUnalloc = 0x02;
    private const uint TskDirWalkRecurse = 0x04;
    private const int TskWalkContinue = 0;
    private const int TskWalkStop = 1;

    // TSK_FS_INFO: root_inum at 32. TSK_FS_FILE: name 8, meta 16. TSK_FS_NAME: name 8.
    // TSK_FS_META: flags 4, addr 8, type 16, size 32, mtime 56.
    private const int TskFsInfoRootInum = 32;
    private const int TskFsFileName = 8;
    private const int TskFsFileMeta = 16;
    private const int TskFsNameName = 8;
    private const int TskFsMetaFlags = 4;
    private const int TskFsMetaAddr = 8;
    private const int TskFsMetaType = 16;
    private const int TskFsMetaSize = 32;
    private const int TskFsMetaMtime = 56;
    private const uint TskFsMetaTypeRegular = 0x01;
    private const uint TskFsMetaFlagUnalloc = 0x02;

    /// <summary>
    /// Found files go to the session in batches of this many, or after this many milliseconds.
    /// </summary>
    private const int QuickScanBatchFiles = 1000;
    private const uint QuickScanBatchMilliseconds = 10000U;

    [DllImport("tsk", EntryPoint = "tsk_fs_dir_walk", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe byte TskFsDirWalk(TSK_FS_INFO* fs, ulong inode, uint flags, delegate* unmanaged[Cdecl]<TSK_FS_FILE*, byte*, void*, int> action, void* context);

    /// <summary>
    /// The state of one walk, reached from the native callback through a GC handle.
    /// </summary>
    private sealed class QuickScanWalk
    {
        public TSK_FS_TYPE_ENUM fsType;
        public List<AbstractFSObject> batch = new List<AbstractFSObject>();
        public uint lastFlush;
        public ulong found;
    }

    /// <summary>
    /// Quick scan of a disk for the scan worker: which files (live, deleted) come from the
    /// QuickScanArgument of the work item; an error goes to e.Result.
    /// </summary>
    internal static void quickRecovery(DiskInfo disk, DoWorkEventArgs e)
    {
        QuickScanArgument argument = e != null ? e.Argument as QuickScanArgument : null;
        bool scanLive = argument == null || argument.scanLive;
        bool scanDeleted = argument == null || argument.scanDeleted;
        lbx(disk, e, scanLive, scanDeleted);
    }

    /// <summary>
    /// Lists the files of the disk's file system (the decrypted one when there is one) and hands
    /// them to the session. While it runs AbstractFileSystem.QScanNow is set, so stopQFind can
    /// wait for it; it stops early when the scan is cancelled or the stop flag is raised.
    /// </summary>
    internal static unsafe void lbx(DiskInfo disk, DoWorkEventArgs e, [MarshalAs(UnmanagedType.U1)] bool scanLive, [MarshalAs(UnmanagedType.U1)] bool scanDeleted)
    {
        AbstractFileSystem afs = disk != null ? disk.activeFS : null;
        TSK_FS_INFO* fs = afs != null ? afs.tskFS() : null;
        if (fs == null)
        {
            if (e != null)
            {
                e.Result = "Error: the file system of this source can not be read";
            }
            return;
        }
        if (!scanLive && !scanDeleted)
        {
            return;
        }
        uint flags = TskDirWalkRecurse;
        if (scanLive)
        {
            flags |= TskDirWalkAlloc;
        }
        if (scanDeleted)
        {
            flags |= TskDirWalkUnalloc;
        }
        QuickScanWalk walk = new QuickScanWalk();
        walk.fsType = tsk_fs_type(fs);
        walk.lastFlush = GetTickCount();
        GCHandle handle = GCHandle.Alloc(walk);
        AbstractFileSystem.QScanNow = true;
        try
        {
            ulong root = *(ulong*)((byte*)fs + TskFsInfoRootInum);
            if (TskFsDirWalk(fs, root, flags, &QuickScanVisit, (void*)GCHandle.ToIntPtr(handle)) != 0
                && walk.found == 0UL && e != null && !Scanner.shared.isCancelled)
            {
                e.Result = "Error: the file system of this source can not be read";
            }
        }
        finally
        {
            AbstractFileSystem.QScanNow = false;
            handle.Free();
        }
        if (walk.batch.Count > 0)
        {
            SessionManager.shared._processList(walk.batch);
        }
    }

    /// <summary>
    /// The walk's callback: every regular file becomes a result; directories, "." and ".."
    /// are only walked through.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe int QuickScanVisit(TSK_FS_FILE* file, byte* path, void* context)
    {
        try
        {
            QuickScanWalk walk = (QuickScanWalk)GCHandle.FromIntPtr((IntPtr)context).Target;
            if (Scanner.shared.isCancelled || tsk_stop_orphan != 0)
            {
                return TskWalkStop;
            }
            byte* name = *(byte**)((byte*)file + TskFsFileName);
            byte* meta = *(byte**)((byte*)file + TskFsFileMeta);
            if (name == null || meta == null)
            {
                return TskWalkContinue;
            }
            if (*(uint*)(meta + TskFsMetaType) != TskFsMetaTypeRegular)
            {
                return TskWalkContinue;
            }
            string fileName = Marshal.PtrToStringUTF8((IntPtr)(*(byte**)(name + TskFsNameName)));
            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
            {
                return TskWalkContinue;
            }
            string folder = path != null ? Marshal.PtrToStringUTF8((IntPtr)path) : string.Empty;
            bool deleted = (*(uint*)(meta + TskFsMetaFlags) & TskFsMetaFlagUnalloc) != 0U;

            DDFile found = new DDFile();
            found._fileName = "\\" + (folder + fileName).Replace('/', '\\');
            found.index = *(ulong*)(meta + TskFsMetaAddr);
            found.size = (ulong)Math.Max(0L, *(long*)(meta + TskFsMetaSize));
            long mtime = *(long*)(meta + TskFsMetaMtime);
            found._date = mtime > 0 ? DateTimeOffset.FromUnixTimeSeconds(mtime).UtcDateTime : DateTime.MinValue;
            found.fileCategory = (byte)QuickScanCategory(walk.fsType, deleted);
            RecoveryChance.setFileRecoveryChance(found, deleted ? RECOVERY_CHANCE.AVERAGE : RECOVERY_CHANCE.EXCELLENT);
            walk.batch.Add(found);
            walk.found++;

            uint now = GetTickCount();
            if (walk.batch.Count >= QuickScanBatchFiles || now - walk.lastFlush > QuickScanBatchMilliseconds)
            {
                walk.lastFlush = now;
                List<AbstractFSObject> list = walk.batch;
                walk.batch = new List<AbstractFSObject>();
                SessionManager.shared._processList(list);
            }
            return TskWalkContinue;
        }
        catch (Exception ex)
        {
            Logger.Info("Quick scan stopped: {0}", ex.Message);
            return TskWalkStop;
        }
    }

    /// <summary>
    /// The result folder of a quick-scan file: live files are existing ones; deleted files go to
    /// the folder of their file system's kind.
    /// </summary>
    private static FileGroupType QuickScanCategory(TSK_FS_TYPE_ENUM fsType, bool deleted)
    {
        if (!deleted)
        {
            return FileGroupType.Existing;
        }
        if (fsType == TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXFAT)
        {
            return FileGroupType.DeletedExFAT;
        }
        if ((fsType & TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT_DETECT) != 0)
        {
            return FileGroupType.DeletedFat32;
        }
        if ((fsType & TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT_DETECT) != 0)
        {
            return FileGroupType.EXT4;
        }
        if ((fsType & TSK_FS_TYPE_ENUM.TSK_FS_TYPE_HFS_DETECT) != 0)
        {
            return FileGroupType.HFS;
        }
        if (fsType == TSK_FS_TYPE_ENUM.TSK_FS_TYPE_APFS)
        {
            return FileGroupType.DeletedAPFS;
        }
        return FileGroupType.Existing;
    }
}
