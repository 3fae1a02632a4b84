using System.Text;
using NortaRo;
using Xunit;

/// <summary>
/// The deep scan (Scanner.beginScan, as StorageResultViewModel.StartScan starts it)
/// finds the files of a volume that the quick scan can no longer open (its boot sectors or
/// superblock zeroed) from its file system's own records: each file keeps its name, folder and
/// size in its file system's group, survives a session save and load, reads through the file
/// system and recovers byte for byte.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class DeepFileSystemTests : AttachedDiskTest
{
    static readonly byte[] Report = Enumerable.Range(0, 70000).Select(i => (byte)(i * 31 + i / 256)).ToArray();

    public DeepFileSystemTests() : base("deepfs-")
    {
    }

    [Fact]
    public void NtfsFilesAreFoundFromTheirFileRecords()
    {
        // 4 KiB clusters: DOCS\REPORT.BIN in clusters of its own, DOCS\NOTE.TXT inside its
        // record; then both boot sectors (the first and the last sector) are zeroed.
        var note = Encoding.ASCII.GetBytes("kept in the record\r\n");
        var src = Source(("DOCS/REPORT.BIN", Report), ("DOCS/NOTE.TXT", note));
        var wim = Path.Combine(dir, "files.wim");
        DiskImages.Run("wimlib-imagex", $"capture {src} {wim}");
        var image = DiskImages.MakeFs(dir, "mkntfs", "-F -f -q -s 512 -c 4096 {0}", 8192, ("wimlib-imagex", "apply " + wim + " {0}"));
        Array.Clear(image, 0, 512);
        Array.Clear(image, image.Length - 512, 512);
        FindAndRecover(image, "NTFS", ("DOCS\\NOTE.TXT", note), ("DOCS\\REPORT.BIN", Report));
    }

    [Fact]
    public void Fat32FileIsFoundFromItsDirectoryEntries()
    {
        var src = Source(("report.bin", Report));
        var image = DiskImages.MakeFs(dir, "mkfs.fat", "-F 32 -s 1 -n DEEPFAT {0}", 34 * 1024,
            ("mmd", "-i {0} ::/Documents"), ("mcopy", "-i {0} " + Path.Combine(src, "report.bin") + " \"::/Documents/Meeting notes.bin\""));
        // Everything before the data area: the boot sector, its backup and both FATs.
        Array.Clear(image, 0, (BitConverter.ToUInt16(image, 14) + image[16] * BitConverter.ToInt32(image, 36)) * 512);
        FindAndRecover(image, "FAT32", ("Documents\\Meeting notes.bin", Report));
    }

    [Fact]
    public void ExfatFileIsFoundFromItsEntrySets()
    {
        var image = DiskImages.MakeFs(dir, "mkfs.exfat", "-L DEEPEX {0}", 8192);
        int heap = BitConverter.ToInt32(image, 88) << image[108], cs = 1 << (image[108] + image[109]), root = BitConverter.ToInt32(image, 96);
        int At(int cluster) => heap + (cluster - 2) * cs;
        // Documents in the cluster after the root folder's, the file's data in the ones after it,
        // both without FAT chains (as exFAT drivers write them).
        int free = At(root);
        while (image[free] != 0) free += 32;
        EntrySet(image, free, "Documents", 0x10, root + 1, cs);
        EntrySet(image, At(root + 1), "Meeting notes.bin", 0x20, root + 2, Report.Length);
        Report.CopyTo(image, At(root + 2));
        // The boot region, its backup and the FAT.
        Array.Clear(image, 0, heap);
        FindAndRecover(image, "EXFAT", ("Documents\\Meeting notes.bin", Report));
    }

    [Fact]
    public void Ext4FileIsFoundThroughABackupSuperblock()
    {
        // 1 KiB blocks, two groups: the backup superblock and descriptors lie in the second.
        var src = Source(("docs/report.bin", Report));
        var image = DiskImages.MakeFs(dir, "mkfs.ext4", "-q -b 1024 -d " + src + " {0}", 16384);
        Array.Clear(image, 1024, 1024);
        FindAndRecover(image, "EXT4", ("docs\\report.bin", Report));
    }

    [Fact]
    public void BtrfsFileIsFoundThroughTheSuperblockMirror()
    {
        // The mirror at 64 MiB tells where the chunks lie.
        var src = Source(("docs/report.bin", Report));
        var image = DiskImages.MakeFs(dir, "mkfs.btrfs", "-q --rootdir " + src + " {0}", 128 * 1024);
        Array.Clear(image, 64 * 1024, 4096);
        FindAndRecover(image, "EXTX", ("docs\\report.bin", Report));
    }

    /// <summary>A folder holding files (path, bytes), to fill a volume from.</summary>
    string Source(params (string path, byte[] bytes)[] files)
    {
        var src = Path.Combine(dir, "src");
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, path))!);
            File.WriteAllBytes(Path.Combine(src, path), bytes);
        }
        return src;
    }

    /// <summary>A file entry set: file, stream extension (no FAT chain) and name entries.</summary>
    static void EntrySet(byte[] image, int at, string name, ushort attributes, int cluster, long size)
    {
        int names = (name.Length + 14) / 15;
        var set = new byte[32 * (2 + names)];
        set[0] = 0x85;
        set[1] = (byte)(1 + names);
        BitConverter.GetBytes(attributes).CopyTo(set, 4);
        set[32] = 0xC0;
        set[33] = 3;
        set[35] = (byte)name.Length;
        BitConverter.GetBytes(size).CopyTo(set, 40);
        BitConverter.GetBytes(cluster).CopyTo(set, 52);
        BitConverter.GetBytes(size).CopyTo(set, 56);
        for (int i = 0; i < names; i++)
        {
            set[64 + 32 * i] = 0xC1;
            Encoding.Unicode.GetBytes(name.Substring(15 * i, Math.Min(15, name.Length - 15 * i))).CopyTo(set, 66 + 32 * i);
        }
        ushort sum = 0;
        for (int i = 0; i < set.Length; i++)
            if (i != 2 && i != 3) sum = (ushort)(((sum & 1) << 15) + (sum >> 1) + set[i]);
        BitConverter.GetBytes(sum).CopyTo(set, 2);
        set.CopyTo(image, at);
    }

    /// <summary>
    /// Attaches the damaged volume image, checks that the quick scan can't open it, deep-scans it,
    /// saves and loads the session, and checks that the group labelled label holds exactly the
    /// files (their paths in the volume and bytes), which read and recover byte for byte.
    /// </summary>
    void FindAndRecover(byte[] image, string label, params (string path, byte[] bytes)[] files)
    {
        var path = Path.Combine(dir, "volume.img");
        File.WriteAllBytes(path, image);
        disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        DisksEnumerator.shared.selected = disk;
        try
        {
            Assert.StartsWith("Error", ScanImage.Scan(ScanType.QuickScan));
            Assert.Null(ScanImage.Scan(ScanType.DeepScan));
            ScanImage.Update();
            // What follows works on the session saved and loaded again.
            var session = Path.Combine(dir, "scan.ddscan");
            Assert.Null(Run(c => SessionManager.shared.saveSession(session, r => true, c)));
            Assert.Null(Run(c => SessionManager.shared.loadSession(session, r => true, c)));
            DisksEnumerator.shared.selected = disk;
            string group = "\\" + Localizer.LocalizeString("msg2301") + " - " + label + "\\";
            var found = Files(SessionManager.shared.structuredFiles()).Where(f => f.fileName.StartsWith(group)).OrderBy(f => f.fileName, StringComparer.Ordinal).ToList();
            Assert.Equal(files.Select(f => (group + f.path, (ulong)f.bytes.Length)), found.Select(f => (f.fileName, f.size)));
            for (int i = 0; i < files.Length; i++)
            {
                var bytes = new byte[files[i].bytes.Length];
                using (var stream = new DDIOStream(found[i]))
                    Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
                Assert.Equal(files[i].bytes, bytes);
            }

            SessionManager.shared.SetMark(found.ToArray(), true);
            var dest = Path.Combine(dir, "out");
            Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
            foreach (var f in files)
                Assert.Equal(f.bytes, File.ReadAllBytes(Path.Combine(dest, Path.Combine((group + f.path).Split('\\', StringSplitOptions.RemoveEmptyEntries)))));
        }
        finally
        {
            SessionManager.shared.cleanScanSession();
        }
    }
}
