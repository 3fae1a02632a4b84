using NortaRo;
using Xunit;

/// <summary>
/// Attaching a disk image (DisksEnumerator.AttachImage, as the attach command calls it)
/// lists the disk with its partitions; detaching removes them.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class AttachImageTests : IDisposable
{
    const int MiB = 1 << 20;
    readonly string dir = Path.Combine(Path.GetTempPath(), "attach-" + Guid.NewGuid().ToString("N"));

    public AttachImageTests() => Directory.CreateDirectory(dir);

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// 8 MiB: a FAT16 partition (label TESTVOL) at 1 MiB of 4 MiB, and an empty Linux partition at
    /// 5 MiB of 3 MiB.
    /// </summary>
    string MakeImage()
    {
        var image = new byte[8 * MiB];
        DiskImages.MakeFs(dir, "mkfs.fat", "-F 16 -s 1 -n TESTVOL {0}", 4096).CopyTo(image, MiB);
        DiskImages.WriteMbr(image, (0x06, 2048, 8192), (0x83, 10240, 6144));
        var path = Path.Combine(dir, "disk.img");
        File.WriteAllBytes(path, image);
        return path;
    }

    [Fact]
    public void ImageIsListedWithItsPartitionsAndDetached()
    {
        var path = MakeImage();
        var en = DisksEnumerator.shared;
        var added = new List<DiskInfo>();
        var removed = new List<DiskInfo>();
        DiskCallback oldAdded = en.addedCallback, oldRemoved = en.removedCallback;
        en.addedCallback = d => added.Add(d);
        en.removedCallback = d => removed.Add(d);
        DiskInfo? disk = null;
        try
        {
            disk = en.AttachImage(path);
            Assert.NotNull(disk);
            Assert.Contains(disk, en.disks());
            Assert.Equal(DiskType.DTOpenedImage, disk.diskType);
            Assert.Equal((ulong)(8 * MiB), disk.size);

            var parts = disk.children.OrderBy(c => c.offset).ToArray();
            Assert.Equal(2, parts.Length);
            Assert.Equal((ulong)MiB, parts[0].offset);
            Assert.Equal((ulong)(4 * MiB), parts[0].size);
            Assert.Equal(FSType.FAT16, parts[0].fsType);
            Assert.Equal("TESTVOL", parts[0].label);
            Assert.Equal((ulong)(5 * MiB), parts[1].offset);
            Assert.Equal((ulong)(3 * MiB), parts[1].size);
            Assert.Equal(FSType.RAW, parts[1].fsType);
            Assert.All(parts, p => Assert.Same(disk, p.disk));
            Assert.Equal(new[] { disk, parts[0], parts[1] }.ToHashSet(), added.ToHashSet());

            // The same file again gives the disk already listed.
            Assert.Same(disk, en.AttachImage(path));
            Assert.Single(en.disks(), d => d.DevicePath == disk.DevicePath);

            en.DetachDisk(disk);
            Assert.DoesNotContain(disk, en.disks());
            Assert.Equal(added.ToHashSet(), removed.ToHashSet());
            disk = null;
        }
        finally
        {
            if (disk != null) en.DetachDisk(disk);
            en.addedCallback = oldAdded;
            en.removedCallback = oldRemoved;
        }
    }

    [Fact]
    public void EwfImageIsReadLikeTheDiskItHolds()
    {
        // The same disk acquired into an EnCase (.E01) image, one of the formats the attach
        // dialog lists; TSK reads it through libewf.
        var raw = MakeImage();
        DiskImages.Run("ewfacquire", $"-u -q -c none -t {Path.Combine(dir, "disk")} {raw}");
        var disk = DisksEnumerator.shared.AttachImage(Path.Combine(dir, "disk.E01"));
        Assert.NotNull(disk);
        try
        {
            Assert.Equal((ulong)(8 * MiB), disk.size);
            var parts = disk.children.OrderBy(c => c.offset).ToArray();
            Assert.Equal(new[] { ((ulong)MiB, FSType.FAT16), ((ulong)(5 * MiB), FSType.RAW) }, parts.Select(p => (p.offset, p.fsType)));
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(disk);
        }
    }

    [Fact]
    public void GptPartitionsAreListedWithTheirNames()
    {
        var image = new byte[8 * MiB];
        DiskImages.MakeFs(dir, "mkfs.fat", "-F 16 -s 1 -n TESTVOL {0}", 4096).CopyTo(image, MiB);
        DiskImages.WriteGpt(image, ("BOOT", 2048, 8192), ("DATA", 10240, 4096));
        var path = Path.Combine(dir, "gpt.img");
        File.WriteAllBytes(path, image);
        var disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        try
        {
            var parts = disk.children.OrderBy(c => c.offset).ToArray();
            Assert.Equal(2, parts.Length);
            Assert.Equal(((ulong)MiB, (ulong)(4 * MiB), FSType.FAT16, "TESTVOL"), (parts[0].offset, parts[0].size, parts[0].fsType, parts[0].label));
            // A partition without a file system keeps the name the table gives it.
            Assert.Equal(((ulong)(5 * MiB), (ulong)(2 * MiB), FSType.RAW, "DATA"), (parts[1].offset, parts[1].size, parts[1].fsType, parts[1].label));
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(disk);
        }
    }

    [Fact]
    public void BitLockerPartitionShowsTheIdOfItsRecoveryKey()
    {
        // A BitLocker volume at 1 MiB: its boot sector points at the FVE metadata block at 64 KiB,
        // whose entries hold a key protected by a startup key and one by a recovery password.
        var image = new byte[4 * MiB];
        var vol = MiB;
        System.Text.Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(image, vol + 3);
        BitConverter.GetBytes(65536ul).CopyTo(image, vol + 0xB0);
        image[vol + 510] = 0x55; image[vol + 511] = 0xAA;
        int meta = vol + 65536;
        System.Text.Encoding.ASCII.GetBytes("-FVE-FS-").CopyTo(image, meta);
        var recoveryId = Guid.NewGuid();
        int at = meta + 64 + 48;
        foreach (var (id, protection) in new[] { (Guid.NewGuid(), (ushort)0x0200), (recoveryId, (ushort)0x0800) })
        {
            BitConverter.GetBytes((ushort)36).CopyTo(image, at);
            BitConverter.GetBytes((ushort)2).CopyTo(image, at + 2);      // volume master key
            BitConverter.GetBytes((ushort)8).CopyTo(image, at + 4);
            id.ToByteArray().CopyTo(image, at + 8);
            BitConverter.GetBytes(protection).CopyTo(image, at + 8 + 26);
            at += 36;
        }
        BitConverter.GetBytes((uint)(at - meta - 64)).CopyTo(image, meta + 64);
        DiskImages.WriteMbr(image, (0x07, 2048, 4096));
        var path = Path.Combine(dir, "bitlocker.img");
        File.WriteAllBytes(path, image);
        var disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        try
        {
            var part = Assert.Single(disk.children);
            Assert.Equal(DiskType.DTBitlockerVolume, part.diskType);
            Assert.Equal(recoveryId.ToString("B").ToUpperInvariant(), part.extraInfo[DiskInfo.ExtraBitlockerRecoveryKey]);
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(disk);
        }
    }

    [Fact]
    public void MissingFileIsNotAttached()
    {
        int before = DisksEnumerator.shared.disks().Length;
        Assert.Null(DisksEnumerator.shared.AttachImage(Path.Combine(dir, "missing.img")));
        Assert.Equal(before, DisksEnumerator.shared.disks().Length);
    }
}
