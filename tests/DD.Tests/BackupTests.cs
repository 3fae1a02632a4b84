using System.Reflection;
using NortaRo;
using Xunit;

// Tests that select a disk (DisksEnumerator.shared.selected) run one at a time.
[Collection("DisksEnumerator.selected")]
public class BackupTests : IDisposable
{
    const int MiB = 1024 * 1024;
    readonly string dir = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N"));

    public BackupTests()
    {
        Directory.CreateDirectory(dir);
        // Progress and completion are posted to the thread pool, not to the test runner's threads.
        SynchronizationContext.SetSynchronizationContext(null);
    }

    public void Dispose() => Directory.Delete(dir, true);

    static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        new Random(n).NextBytes(b);
        return b;
    }

    // Runs a backup and waits for its end; returns the completion's error (null when done).
    static string Run(Action<CompleteCallback> start)
    {
        string result = "not finished";
        using var done = new ManualResetEventSlim();
        start(e => { result = e; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        return result;
    }

    // The engine's own entry for a source the caller opened.
    static void BackupFrom(Stream source, string path, RangeBackup range, ProgressCallback progress, CompleteCallback complete)
    {
        var m = typeof(SessionManager).GetMethod("backup2dmg", BindingFlags.NonPublic | BindingFlags.Instance,
            new[] { typeof(Stream), typeof(string), typeof(RangeBackup), typeof(ProgressCallback), typeof(CompleteCallback) })!;
        m.Invoke(SessionManager.shared, new object[] { source, path, range, progress, complete });
    }

    [Fact]
    public void WholeImageAndSectorRangeAreCopiedExactly()
    {
        var data = RandomBytes(3 * MiB + 1536);
        var image = Path.Combine(dir, "disk.img");
        File.WriteAllBytes(image, data);
        var disk = DisksEnumerator.shared.AttachImage(image);
        Assert.NotNull(disk);
        DisksEnumerator.shared.selected = disk;
        try
        {
            var whole = Path.Combine(dir, "whole.dd");
            Assert.Null(Run(c => SessionManager.shared.backup2dmg(whole, new RangeBackup(), r => true, c)));
            Assert.Equal(data, File.ReadAllBytes(whole));

            // Sectors 2046 to 4100, across the engine's 1 MiB reads, as BackupParamsWindow gives them.
            var part = Path.Combine(dir, "part.dd");
            var range = new RangeBackup { location = 2046 * 512, length = (4100 - 2046) * 512 };
            Assert.Null(Run(c => SessionManager.shared.backup2dmg(part, range, r => true, c)));
            Assert.Equal(data.AsSpan(2046 * 512, (4100 - 2046) * 512).ToArray(), File.ReadAllBytes(part));
            Assert.Empty(range.badList);
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(disk);
        }
    }

    // A source whose reads fail where they touch the bad bytes, and, for the first reads that
    // touch it, one flaky block.
    class FailingStream : MemoryStream
    {
        readonly long badStart, badEnd, flaky;
        int flakyFailures;
        public FailingStream(byte[] data, long badStart, long badEnd, long flaky, int flakyFailures) : base(data, false)
        {
            this.badStart = badStart; this.badEnd = badEnd; this.flaky = flaky; this.flakyFailures = flakyFailures;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            long p = Position;
            if (p < badEnd && p + count > badStart)
                throw new IOException("CRC error");
            if (p <= flaky && p + count > flaky && flakyFailures-- > 0)
                throw new IOException("CRC error");
            return base.Read(buffer, offset, count);
        }
    }

    [Fact]
    public void UnreadableBlocksAreListedAndTheRestIsCopied()
    {
        var data = RandomBytes(2 * MiB);
        // Blocks 2056-2058 never read; block 10 fails in the first stage and reads in the next.
        var source = new FailingStream(data, 2056 * 512, 2059 * 512, 10 * 512, 2);
        var output = Path.Combine(dir, "bad.dd");
        var range = new RangeBackup(0, (ulong)data.Length);

        Assert.Null(Run(c => BackupFrom(source, output, range, r => true, c)));

        Assert.Equal(new ulong[] { 2056, 2057, 2058 }, range.badList);
        Assert.Equal(new ulong[] { 10 }, range.recoveredBadList);
        Assert.Equal(4ul, range.totalBad);
        Assert.Equal(1ul, range.recoveredBad);
        var expected = (byte[])data.Clone();
        Array.Clear(expected, 2056 * 512, 3 * 512);
        Assert.Equal(expected, File.ReadAllBytes(output));
    }

    // A disk that is gone after its first MiB: reads fail as Windows fails them for a device
    // that is not ready.
    class VanishingStream : MemoryStream
    {
        public VanishingStream(byte[] data) : base(data, false) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position + count > MiB)
                throw new IOException("The device is not ready.", unchecked((int)0x80070015));
            return base.Read(buffer, offset, count);
        }
    }

    // An attached image read as the backup reads a disk, detached (as a pulled disk is) when the
    // copy reaches its second MiB.
    class DetachedImageStream : DDIOStream
    {
        readonly DiskInfo disk;
        public DetachedImageStream(DiskInfo disk) : base(disk) { this.disk = disk; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position + count > MiB && !disk.removed())
                DisksEnumerator.shared.DetachDisk(disk);
            return base.Read(buffer, offset, count);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DisconnectedSourceStopsTheBackupWithoutBadBlocks(bool detachedImage)
    {
        var data = RandomBytes(3 * MiB);
        var output = Path.Combine(dir, "gone.dd");
        var range = new RangeBackup(0, (ulong)data.Length);
        var image = Path.Combine(dir, "disk.img");
        File.WriteAllBytes(image, data);
        var disk = DisksEnumerator.shared.AttachImage(image)!;
        try
        {
            Stream source = detachedImage ? new DetachedImageStream(disk) : new VanishingStream(data);
            Assert.False(string.IsNullOrEmpty(Run(c => BackupFrom(source, output, range, r => true, c))));
            Assert.True(range.disconnectDetected);
            Assert.Empty(range.badList);
            Assert.Contains(range.takeLog(), l => l.type == LogItemType.ltInterruptedSD);
            Assert.Equal(data.AsSpan(0, MiB).ToArray(), File.ReadAllBytes(output));
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(disk);
        }
    }

    // A source whose reads past the first MiB wait until the test lets them go.
    class GatedStream : MemoryStream
    {
        public readonly ManualResetEventSlim gate = new();
        public GatedStream(byte[] data) : base(data, false) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= MiB)
                gate.Wait(TimeSpan.FromSeconds(10));
            return base.Read(buffer, offset, count);
        }
    }

    [Fact]
    public void CancelStopsMidwayAndAResumeFinishesTheCopy()
    {
        var data = RandomBytes(4 * MiB);
        var source = new GatedStream(data);
        var output = Path.Combine(dir, "cancel.dd");
        var range = new RangeBackup(0, (ulong)data.Length);

        // Stopped at the first progress report, as BackupProcessViewModel's stop does.
        string error = Run(c => BackupFrom(source, output, range, r =>
        {
            SessionManager.shared.stopBackup();
            source.gate.Set();
            return true;
        }, c));

        Assert.False(string.IsNullOrEmpty(error));
        var copied = File.ReadAllBytes(output);
        Assert.True(copied.Length > 0 && copied.Length < data.Length);
        Assert.Equal(data.AsSpan(0, copied.Length).ToArray(), copied);
        Assert.Contains(range.takeLog(), l => l.type == LogItemType.ltUserPaused);

        // Resumed as the view model does: the range starts again where it began on the disk and
        // the file already written is continued.
        range.location = 0;
        range.length = (ulong)data.Length;
        Assert.Null(Run(c => BackupFrom(new MemoryStream(data), output, range, r => true, c)));
        Assert.Equal(data, File.ReadAllBytes(output));
        Assert.Contains(range.takeLog(), l => l.type == LogItemType.ltContinued);
    }
}
