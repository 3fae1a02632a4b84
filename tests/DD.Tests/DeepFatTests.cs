using System.Text;
using NortaRo;
using Xunit;

/// <summary>
/// Issue 24: the deep scan (Scanner.beginScan, as StorageResultViewModel.StartScan starts it)
/// rebuilds a FAT32 or exFAT volume whose boot sectors, backups included, and FAT are zeroed from
/// its directory records: the file in a folder keeps its name, folder and size in its file
/// system's group, reads through the file system and recovers byte for byte.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class DeepFatTests : AttachedDiskTest
{
    public DeepFatTests() : base("deepfat-")
    {
    }

    static readonly byte[] Note = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 + i / 251)).ToArray();

    [Fact]
    public void Fat32FileIsFoundFromItsDirectoryEntries()
    {
        var note = Path.Combine(dir, "note.bin");
        File.WriteAllBytes(note, Note);
        var image = DiskImages.MakeFs(dir, "mkfs.fat", "-F 32 -s 1 -n DEEPFAT {0}", 34 * 1024,
            ("mmd", "-i {0} ::/Documents"), ("mcopy", "-i {0} " + note + " \"::/Documents/Meeting notes.bin\""));
        // Everything before the data area: the boot sector, its backup and both FATs.
        Array.Clear(image, 0, (BitConverter.ToUInt16(image, 14) + image[16] * BitConverter.ToInt32(image, 36)) * 512);
        FindAndRecover(image, " - FAT32");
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
        EntrySet(image, At(root + 1), "Meeting notes.bin", 0x20, root + 2, Note.Length);
        Note.CopyTo(image, At(root + 2));
        // The boot region, its backup and the FAT.
        Array.Clear(image, 0, heap);
        FindAndRecover(image, " - EXFAT");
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

    void FindAndRecover(byte[] image, string group)
    {
        var path = Path.Combine(dir, "volume.img");
        File.WriteAllBytes(path, image);
        disk = DisksEnumerator.shared.AttachImage(path);
        DisksEnumerator.shared.selected = disk;
        try
        {
            Assert.StartsWith("Error", ScanImage.Scan(ScanType.QuickScan));
            Assert.Null(ScanImage.Scan(ScanType.DeepScan));
            ScanImage.Update();
            var file = Assert.Single(Files(SessionManager.shared.structuredFiles()), f => f.name == "Meeting notes.bin");
            Assert.Equal("\\" + Localizer.LocalizeString("msg2301") + group + "\\Documents\\Meeting notes.bin", file.fileName);
            Assert.Equal((ulong)Note.Length, file.size);
            var bytes = new byte[Note.Length];
            using (var stream = new DDIOStream(file))
                Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
            Assert.Equal(Note, bytes);

            file.mark = FSObjectMark.Checked;
            var dest = Path.Combine(dir, "out");
            Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
            Assert.Equal(Note, File.ReadAllBytes(Path.Combine(dest, Path.Combine(file.fileName.TrimStart('\\').Split('\\')))));
        }
        finally
        {
            SessionManager.shared.cleanScanSession();
        }
    }
}
