#nullable enable
using NortaRo;
using Xunit;

/// <summary>Saving a scan session and loading it again (SessionManager.saveSession/loadSession).</summary>
[Collection("DisksEnumerator.selected")]
public class SessionTests : IDisposable
{
    readonly ScanImage img = new ScanImage();
    readonly string file;

    public SessionTests()
    {
        file = Path.Combine(img.Dir, "scan.ddscan");
        Assert.Null(ScanImage.Scan(ScanType.MegaScan));
        ScanImage.Update();
    }

    public void Dispose() => img.Dispose();

    static string? Run(Action<string, ProgressCallback, CompleteCallback> op, string path)
    {
        string? result = "no answer";
        using var done = new ManualResetEventSlim();
        op(path, r => true, err => { result = err; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        return result;
    }

    static List<(string, ulong, FSObjectMark)> Listed() =>
        ScanImage.Files(SessionManager.shared.structuredFiles()).Select(f => (f.fileName, f.size, f.mark)).OrderBy(t => t.fileName, StringComparer.Ordinal).ToList();

    [Fact]
    public void SavedSessionLoadsWithTheSameFilesGroupsAndMarksAndReadsItsFiles()
    {
        var pdf = ScanImage.Files(SessionManager.shared.structuredFiles()).Single(f => f.name.EndsWith(".pdf"));
        SessionManager.shared.SetMark(new AbstractFSObject[] { pdf.parent }, true);
        var before = Listed();
        ulong pictures = SessionManager.shared.countForFileGroup(FileGroupType.Pictures);
        Assert.Null(Run(SessionManager.shared.saveSession, file));

        // Another disk is scanned meanwhile; then the session is loaded in its place.
        using var other = new ScanImage(partitioned: true);
        Assert.Null(ScanImage.Scan(ScanType.DeepScan));

        Assert.Null(Run(SessionManager.shared.loadSession, file));
        Assert.Equal(before, Listed());
        Assert.Equal(pictures, SessionManager.shared.countForFileGroup(FileGroupType.Pictures));
        Assert.Equal(1UL, SessionManager.shared.selectedFiles);
        Assert.Equal((ulong)ScanImage.Pdf.Length, SessionManager.shared.selectedSize);
        Assert.Same(img.Disk, SessionManager.shared.partitionForLoadedSession());
        DisksEnumerator.shared.selected = img.Disk;

        var loaded = ScanImage.Files(SessionManager.shared.structuredFiles()).Single(f => f.name.EndsWith(".pdf"));
        using var stream = new DDIOStream(loaded);
        var bytes = new byte[ScanImage.Pdf.Length];
        Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
        Assert.Equal(ScanImage.Pdf, bytes);

        // The loaded session's files are recovered from its own disk.
        string dest = Path.Combine(img.Dir, "out");
        Assert.Null(Run((to, p, c) => SessionManager.shared.recoverFiles(to, r => true, c), dest));
        Assert.Equal(ScanImage.Pdf, File.ReadAllBytes(Path.Combine(dest, Path.Combine(loaded.fileName.TrimStart('\\').Split('\\')))));
    }

    [Fact]
    public void CorruptOrTruncatedSessionFileIsReportedAsAnError()
    {
        Assert.Null(Run(SessionManager.shared.saveSession, file));
        var saved = File.ReadAllBytes(file);
        string cut = Path.Combine(img.Dir, "cut.ddscan"), junk = Path.Combine(img.Dir, "junk.ddscan");
        File.WriteAllBytes(cut, saved.Take(saved.Length / 3).ToArray());
        File.WriteAllBytes(junk, Enumerable.Range(0, 8192).Select(i => (byte)(i * 37)).ToArray());
        foreach (var path in new[] { cut, junk, Path.Combine(img.Dir, "missing.ddscan") })
        {
            string? error = Run(SessionManager.shared.loadSession, path);
            Assert.StartsWith("Error: ", error);
        }
    }
}
