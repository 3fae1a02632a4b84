using NortaRo;

/// <summary>
/// A test that attaches a disk image it makes in a folder of its own: the folder is made at the
/// start (progress and completion are posted to the thread pool, not to the runner's threads);
/// at the end the disk is detached, nothing stays selected and the folder is deleted.
/// </summary>
public abstract class AttachedDiskTest : IDisposable
{
    protected readonly string dir;
    protected DiskInfo? disk;

    protected AttachedDiskTest(string prefix)
    {
        dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        SynchronizationContext.SetSynchronizationContext(null);
    }

    public void Dispose()
    {
        if (disk != null) DisksEnumerator.shared.DetachDisk(disk);
        DisksEnumerator.shared.selected = null;
        Directory.Delete(dir, true);
    }
}
