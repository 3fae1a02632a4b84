using NortaRo;
using Xunit;

/// <summary>
/// Issue 24: the deep scan's ext4 and Btrfs scanners find a file from the file system's records
/// when the primary superblock is gone, with its name, folder and size in its group, and it
/// recovers byte for byte.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class DeepExtTests : AttachedDiskTest
{
    static readonly byte[] Report = Enumerable.Range(0, 70000).Select(i => (byte)(i * 31 + i / 256)).ToArray();

    public DeepExtTests() : base("deepext-")
    {
    }

    /// <summary>
    /// Makes a volume of kib KiB holding docs/report.bin with the mkfs tool (args: "{0}" the
    /// volume, "{1}" the folder it is filled from), zeroes the primary superblock (bytes from
    /// superblockAt on), deep-scans it as the app does, saves and loads the session, reads the
    /// file found and recovers it; the file's group is the folder labelled label.
    /// </summary>
    void FindAndRecover(string tool, string args, int kib, int superblockAt, int superblockSize, string label)
    {
        var root = Path.Combine(dir, "root");
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        File.WriteAllBytes(Path.Combine(root, "docs", "report.bin"), Report);
        var image = DiskImages.MakeFs(dir, tool, string.Format(args, "{0}", root), kib);
        Array.Clear(image, superblockAt, superblockSize);
        var path = Path.Combine(dir, "volume.img");
        File.WriteAllBytes(path, image);
        disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        DisksEnumerator.shared.selected = disk;
        try
        {
            Assert.NotNull(Run(c => Scanner.shared.beginScan(ScanType.QuickScan, r => true, c)));
            Assert.Null(Run(c => Scanner.shared.beginScan(ScanType.DeepScan, r => true, c)));
            Assert.Null(Run(c => SessionManager.shared.updateFiles(null, c)));
            // What follows works on the session saved and loaded again.
            var session = Path.Combine(dir, "scan.ddscan");
            Assert.Null(Run(c => SessionManager.shared.saveSession(session, r => true, c)));
            Assert.Null(Run(c => SessionManager.shared.loadSession(session, r => true, c)));
            DisksEnumerator.shared.selected = disk;
            string prefix = "\\" + Localizer.LocalizeString("msg2301") + " - " + label;
            var file = Assert.Single(Files(SessionManager.shared.structuredFiles()), f => f.name == "report.bin");
            Assert.Equal(prefix + "\\docs\\report.bin", file.fileName);
            Assert.Equal((ulong)Report.Length, file.size);
            using (var stream = new DDIOStream(file))
            {
                var bytes = new byte[Report.Length];
                Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
                Assert.Equal(Report, bytes);
            }

            file.Mark = true;
            var dest = Path.Combine(dir, "out");
            Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
            Assert.Equal(Report, File.ReadAllBytes(Path.Combine(dest, prefix.TrimStart('\\'), "docs", "report.bin")));
        }
        finally
        {
            SessionManager.shared.cleanScanSession();
        }
    }

    [Fact]
    public void Ext4FileIsFoundThroughABackupSuperblock()
    {
        // 1 KiB blocks, two groups: the backup superblock and descriptors lie in the second.
        FindAndRecover("mkfs.ext4", "-q -b 1024 -d {1} {0}", 16384, 1024, 1024, "EXT4");
    }

    [Fact]
    public void BtrfsFileIsFoundThroughTheSuperblockMirror()
    {
        // The mirror at 64 MiB tells where the chunks lie.
        FindAndRecover("mkfs.btrfs", "-q --rootdir {1} {0}", 128 * 1024, 64 * 1024, 4096, "EXTX");
    }
}
