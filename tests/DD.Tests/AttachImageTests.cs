using NortaRo;
using Xunit;

/// <summary>
/// Job 5: attaching a disk image (DisksEnumerator.AttachImage, as the attach command calls it)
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
    public void MissingFileIsNotAttached()
    {
        int before = DisksEnumerator.shared.disks().Length;
        Assert.Null(DisksEnumerator.shared.AttachImage(Path.Combine(dir, "missing.img")));
        Assert.Equal(before, DisksEnumerator.shared.disks().Length);
    }
}
