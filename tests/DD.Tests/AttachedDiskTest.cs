using NortaRo;
using Xunit;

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

    /// <summary>Starts a job and waits up to a minute for its end; what its completion got.</summary>
    protected static string? Run(Action<CompleteCallback> start)
    {
        string? result = "no answer";
        using var done = new ManualResetEventSlim();
        start(err => { result = err; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no end");
        return result;
    }

    /// <summary>The files of a results tree, its subfolders' included.</summary>
    protected static IEnumerable<AbstractFile> Files(AbstractFolder folder)
    {
        for (long i = 0; i < folder.childrenCount; i++)
        {
            var o = folder.childAtIndex(i);
            if (o is AbstractFile f) yield return f;
            else if (o is AbstractFolder sub) foreach (var g in Files(sub)) yield return g;
        }
    }

    public void Dispose()
    {
        if (disk != null) DisksEnumerator.shared.DetachDisk(disk);
        DisksEnumerator.shared.selected = null;
        Directory.Delete(dir, true);
    }
}
