using NortaRo;
using Xunit;

/// <summary>
/// Issue 24: the deep scan finds the files of an NTFS volume whose boot sectors are gone from its
/// FILE records, with their names and folders, in the "Deep - NTFS" group, and recovers them.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class DeepNtfsTests : AttachedDiskTest
{
    public DeepNtfsTests() : base("deepntfs-")
    {
    }

    [Fact]
    public void FilesOfAVolumeWithoutBootSectorsAreFoundInTheirFoldersAndRecovered()
    {
        // 8 MiB, 4 KiB clusters: DOCS\REPORT.BIN in clusters of its own, DOCS\NOTE.TXT inside its
        // record; then both boot sectors (the first and the last sector) are zeroed.
        var report = Enumerable.Range(0, 20000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        var note = System.Text.Encoding.ASCII.GetBytes("kept in the record\r\n");
        var src = Path.Combine(dir, "src");
        Directory.CreateDirectory(Path.Combine(src, "DOCS"));
        File.WriteAllBytes(Path.Combine(src, "DOCS", "REPORT.BIN"), report);
        File.WriteAllBytes(Path.Combine(src, "DOCS", "NOTE.TXT"), note);
        var wim = Path.Combine(dir, "files.wim");
        DiskImages.Run("wimlib-imagex", $"capture {src} {wim}");
        var image = DiskImages.MakeFs(dir, "mkntfs", "-F -f -q -s 512 -c 4096 {0}", 8192, ("wimlib-imagex", "apply " + wim + " {0}"));
        Array.Clear(image, 0, 512);
        Array.Clear(image, image.Length - 512, 512);
        var path = Path.Combine(dir, "disk.img");
        File.WriteAllBytes(path, image);
        disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        Assert.Equal(FSType.RAW, disk.fsType);
        DisksEnumerator.shared.selected = disk;

        try
        {
            Assert.Null(ScanImage.Scan(ScanType.DeepScan));
            ScanImage.Update();
            string group = "\\" + Localizer.LocalizeString("msg2301") + " - NTFS\\";
            var found = Files(SessionManager.shared.structuredFiles()).Where(f => f.fileName.StartsWith(group)).ToList();
            Assert.Equal(new[] { (group + "DOCS\\NOTE.TXT", (ulong)note.Length), (group + "DOCS\\REPORT.BIN", (ulong)report.Length) },
                found.Select(f => (f.fileName, f.size)).OrderBy(f => f.fileName, StringComparer.Ordinal));
            var kept = found.Single(f => f.name == "NOTE.TXT");
            using (var stream = new DDIOStream(kept))
            {
                var bytes = new byte[note.Length];
                Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
                Assert.Equal(note, bytes);
            }

            SessionManager.shared.SetMark(found.ToArray(), true);
            var dest = Path.Combine(dir, "out");
            Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
            Assert.Equal(report, File.ReadAllBytes(Assert.Single(Directory.GetFiles(dest, "REPORT.BIN", SearchOption.AllDirectories))));
            Assert.Equal(note, File.ReadAllBytes(Assert.Single(Directory.GetFiles(dest, "NOTE.TXT", SearchOption.AllDirectories))));
        }
        finally
        {
            SessionManager.shared.cleanScanSession();
        }
    }
}
