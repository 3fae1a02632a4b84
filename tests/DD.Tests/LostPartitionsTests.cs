using NortaRo;
using Xunit;

/// <summary>
/// The lost-partition scan (Scanner.beginScan with stLostPartitions, as
/// StorageStartViewModel starts it) finds the file systems of a disk whose partition table is
/// blank and adds them to the disk as virtual partitions.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class LostPartitionsTests : AttachedDiskTest
{
    const int MiB = 1 << 20;

    public LostPartitionsTests() : base("lost-")
    {
    }

    static readonly byte[] Note = Enumerable.Range(0, 7000).Select(i => (byte)(i * 11 + 3)).ToArray();

    /// <summary>
    /// 24 MiB with a blank first sector: exFAT at 1 MiB (4 MiB), NTFS at 6 MiB (8 MiB) holding
    /// NOTE.TXT, FAT16 at 15 MiB (4 MiB), ext4 at 20 MiB (3 MiB); damage changes it before it is
    /// written.
    /// </summary>
    DiskInfo Attach(Action<byte[]>? damage = null)
    {
        var image = new byte[24 * MiB];
        DiskImages.MakeFs(dir, "mkfs.exfat", "-L LOSTEX {0}", 4096).CopyTo(image, MiB);
        var note = Path.Combine(dir, "note.txt");
        File.WriteAllBytes(note, Note);
        DiskImages.MakeFs(dir, "mkntfs", "-F -f -q -s 512 -p 12288 -H 255 -S 63 -L LOSTNTFS {0}", 8192,
            ("ntfscp", "-f -q {0} " + note + " NOTE.TXT")).CopyTo(image, 6 * MiB);
        DiskImages.MakeFs(dir, "mkfs.fat", "-F 16 -s 1 -n LOSTFAT {0}", 4096).CopyTo(image, 15 * MiB);
        DiskImages.MakeFs(dir, "mkfs.ext4", "-q -F -L LOSTEXT {0}", 3072).CopyTo(image, 20 * MiB);
        damage?.Invoke(image);
        var path = Path.Combine(dir, "disk.img");
        File.WriteAllBytes(path, image);
        disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        Assert.Empty(disk.children);
        DisksEnumerator.shared.selected = disk;
        return disk;
    }

    static string? Scan() => Run(c => Scanner.shared.beginScan(ScanType.stLostPartitions, r => true, c));

    [Fact]
    public void FileSystemsOfEachKindAreFoundAsPartitionsAndRead()
    {
        var d = Attach();
        Assert.Null(Scan());

        var found = d.children.OrderBy(c => c.offset).ToArray();
        Assert.Equal(4, found.Length);
        Assert.All(found, c => Assert.Equal(DiskType.DTVirtualPartition, c.diskType));
        Assert.Equal(new ulong[] { MiB, 6 * MiB, 15 * MiB, 20 * MiB }, found.Select(c => c.offset));
        Assert.Equal(new[] { FSType.EXFAT, FSType.NTFS, FSType.FAT16, FSType.EXT }, found.Select(c => c.fsType));
        Assert.Equal((ulong)(4 * MiB), found[0].size);
        // TSK counts the NTFS volume in whole 4 KiB clusters; the backup boot sector ends the 8 MiB.
        Assert.InRange(found[1].size, (ulong)(8 * MiB - 4096), (ulong)(8 * MiB));
        Assert.Equal((ulong)(4 * MiB), found[2].size);
        Assert.Equal((ulong)(3 * MiB), found[3].size);
        // Each once: the backup boot sectors inside them are no partitions of their own.
        Assert.Equal(new[] { "Lost \"LOSTEX\" (EXFAT)", "Lost \"LOSTEXT\" (EXT)", "Lost \"LOSTFAT\" (FAT16)", "Lost \"LOSTNTFS\" (NTFS)" },
            SessionManager.shared.foundLostPartitions.OrderBy(n => n, StringComparer.Ordinal));

        // The found partitions are read at once: NOTE.TXT is listed under its partition and
        // recovers whole.
        Assert.Null(Run(c => SessionManager.shared.updateFiles(null, c)));
        var listed = Assert.Single(Files(SessionManager.shared.structuredFiles()), f => f.name == "NOTE.TXT");
        Assert.Contains("LOSTNTFS", listed.fileName);
        SessionManager.shared.SetMark(new AbstractFSObject[] { listed }, true);
        var dest = Path.Combine(dir, "out");
        Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
        Assert.Equal(Note, File.ReadAllBytes(Assert.Single(Directory.GetFiles(dest, "NOTE.TXT", SearchOption.AllDirectories))));
    }

    [Fact]
    public void BootRecordWithABadSectorSizeIsNotReported()
    {
        // exFAT's bytes-per-sector shift (9 to 12) is 8 in its boot sector and in the backup.
        var d = Attach(image => { image[MiB + 108] = 8; image[MiB + 12 * 512 + 108] = 8; });
        Assert.Null(Scan());

        Assert.Equal(new ulong[] { 6 * MiB, 15 * MiB, 20 * MiB }, d.children.Select(c => c.offset).OrderBy(o => o));
        Assert.Equal(3, SessionManager.shared.foundLostPartitions.Length);
    }

    [Fact]
    public void HfsPlusVolumeHeaderIsFound()
    {
        // A bare HFS+ volume header (version 4, 4 KiB blocks, 256 of them) 1024 bytes into 23 MiB.
        var d = Attach(image =>
        {
            int h = 23 * MiB + 1024;
            image[h] = (byte)'H'; image[h + 1] = (byte)'+'; image[h + 3] = 4;
            image[h + 42] = 0x10; image[h + 46] = 1;
        });
        Assert.Null(Scan());

        // TSK reads no catalog there, so it is listed by its probe's name, not added to the disk.
        Assert.Equal(4, d.children.Length);
        Assert.Contains("HFS+ partition at " + 23 * MiB + ".hfs+", SessionManager.shared.foundLostPartitions);
        Assert.Null(Run(c => SessionManager.shared.updateFiles(null, c)));
        var found = Assert.Single(Files(SessionManager.shared.structuredFiles()), f => f.name.StartsWith("HFS+"));
        Assert.Equal((ulong)MiB, found.size);
    }

    [Fact]
    public void BitLockerAndReFSVolumesBecomeRawChildren()
    {
        // Bare boot sectors: BitLocker at 5 MiB (2048 sectors in its 16-bit count), ReFS at
        // 19 MiB (2048 sectors of 512 bytes).
        var d = Attach(image =>
        {
            int b = 5 * MiB, r = 19 * MiB;
            System.Text.Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(image, b + 3);
            image[b + 12] = 2; image[b + 20] = 8; image[b + 510] = 0x55; image[b + 511] = 0xAA;
            System.Text.Encoding.ASCII.GetBytes("ReFS\0\0\0\0\0\0\0\0\0FSRS").CopyTo(image, r + 3);
            image[r + 25] = 8; image[r + 33] = 2;
        });
        Assert.Null(Scan());

        var bitlocker = Assert.Single(d.children, c => c.offset == 5 * MiB);
        Assert.Equal(DiskType.DTBitlockerVolume, bitlocker.diskType);
        Assert.True(bitlocker.isVirtualFS);
        Assert.Equal((ulong)MiB, bitlocker.size);
        Assert.Equal("", bitlocker.extraInfo[DiskInfo.ExtraBitlockerRecoveryKey]);
        var refs = Assert.Single(d.children, c => c.offset == 19 * MiB);
        Assert.Equal(DiskType.DTVirtualPartition, refs.diskType);
        Assert.Equal((FSType.RAW, (ulong)MiB), (refs.fsType, refs.size));
        Assert.Equal(6, SessionManager.shared.foundLostPartitions.Length);
    }
}
