#nullable enable
using NortaRo;
using Xunit;

/// <summary>Recovering the marked files of a scan to a folder with SessionManager.recoverFiles.</summary>
[Collection("DisksEnumerator.selected")]
public class RecoverTests : IDisposable
{
    readonly ScanImage img = new ScanImage();
    readonly string dest;

    public RecoverTests()
    {
        dest = Path.Combine(img.Dir, "out");
        Assert.Null(ScanImage.Scan(ScanType.MegaScan));
        ScanImage.Update();
        SessionManager.shared.structuredFiles().Mark = true;
    }

    public void Dispose() => img.Dispose();

    static string? Recover(string to, RecoverProgressCallback? progress = null)
    {
        string? result = "no answer";
        using var done = new ManualResetEventSlim();
        SessionManager.shared.recoverFiles(to, progress ?? (r => true), err => { result = err; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        return result;
    }

    /// <summary>
    /// Runs what the engine posts at once on the posting thread, so a host's answer to a progress
    /// report is in before the engine goes on.
    /// </summary>
    sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    static string Local(string fileName) => Path.Combine(fileName.TrimStart('\\').Split('\\'));

    [Fact]
    public void MarkedFilesAreWrittenByteForByteInTheirFolders()
    {
        Assert.Null(Recover(dest));
        Assert.Equal(0UL, SessionManager.shared.recoverErrorFiles);
        var expected = new Dictionary<string, byte[]>
        {
            ["\\" + Localizer.LocalizeString("msg3508") + "\\DOCS\\KEEP.DAT"] = ScanImage.Kept,
            ["\\" + Localizer.LocalizeString("msg3506") + "\\DOCS\\_ONE.DAT"] = ScanImage.Gone,
        };
        foreach (var f in ScanImage.Files(SessionManager.shared.structuredFiles()))
        {
            if (f.name.EndsWith(".png")) expected[f.fileName] = ScanImage.Png;
            if (f.name.EndsWith(".jpg")) expected[f.fileName] = ScanImage.Jpeg;
            if (f.name.EndsWith(".pdf")) expected[f.fileName] = ScanImage.Pdf;
        }
        Assert.Equal(5, expected.Count);
        foreach (var (name, bytes) in expected)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dest, Local(name))));
        Assert.All(ScanImage.Files(SessionManager.shared.structuredFiles()), f => Assert.True(f.recovered));
        // "Mark not recovered" then finds nothing left to mark.
        SessionManager.shared.structuredFiles().Mark = false;
        SessionManager.shared.checkOnlyUnrecovered();
        Assert.Equal(0UL, SessionManager.shared.selectedFiles);
    }

    [Fact]
    public void DestinationThatCannotBeWrittenCountsEachFileAsAnError()
    {
        File.WriteAllText(dest, "a file, not a folder");
        Recover(Path.Combine(dest, "sub"));
        ulong marked = SessionManager.shared.selectedFiles;
        Assert.True(marked >= 5);
        Assert.Equal(marked, SessionManager.shared.recoverErrorFiles);
        Assert.Equal(SessionManager.shared.selectedSize, SessionManager.shared.recoverErrorSize);
        Assert.Contains("KEEP.DAT", SessionManager.shared.recoverLog);
        Assert.DoesNotContain(ScanImage.Files(SessionManager.shared.structuredFiles()), f => f.recovered);
    }

    [Fact]
    public void FilesWhoseBlocksCannotBeReadAreErrorsAndTheOthersAreRecovered()
    {
        using (var fs = new FileStream(img.Path_, FileMode.Open)) fs.SetLength(ScanImage.PngAt + 100);
        Assert.Null(Recover(dest));
        Assert.Equal(3UL, SessionManager.shared.recoverErrorFiles);
        Assert.Equal((ulong)(ScanImage.Png.Length + ScanImage.Jpeg.Length + ScanImage.Pdf.Length), SessionManager.shared.recoverErrorSize);
        var files = ScanImage.Files(SessionManager.shared.structuredFiles());
        Assert.All(files.Where(f => f.name.EndsWith(".pdf") || f.name.EndsWith(".png")), f => Assert.False(f.recovered));
        var keep = files.Single(f => f.name == "KEEP.DAT");
        Assert.True(keep.recovered);
        Assert.Equal(ScanImage.Kept, File.ReadAllBytes(Path.Combine(dest, Local(keep.fileName))));
    }

    [Fact]
    public void WithoutTheFolderStructureAMarkedFileGoesStraightIntoItsCategoryAndVolumeFolder()
    {
        static void MarkKeepOnly()
        {
            SessionManager.shared.structuredFiles().Mark = false;
            ScanImage.Files(SessionManager.shared.structuredFiles()).Single(f => f.name == "KEEP.DAT").Mark = true;
        }
        SessionManager.ignoreDirStructure = true;
        try
        {
            MarkKeepOnly();
            Assert.Null(Recover(dest));
            // The same file system in a partition of a disk: its files lie in the volume's folder.
            using var disk = new ScanImage(partitioned: true);
            Assert.Null(ScanImage.Scan(ScanType.MegaScan));
            MarkKeepOnly();
            Assert.Null(Recover(dest));
        }
        finally
        {
            SessionManager.ignoreDirStructure = false;
        }
        string category = Path.Combine(dest, Localizer.LocalizeString("msg3508"));
        Assert.Equal(ScanImage.Kept, File.ReadAllBytes(Path.Combine(category, "KEEP.DAT")));
        Assert.Equal(ScanImage.Kept, File.ReadAllBytes(Path.Combine(category, "TESTVOL", "KEEP.DAT")));
        Assert.Equal(2, Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void CancelDuringTheLastFileAnswersTheCancel()
    {
        AbstractFSObject? last = null;
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        try
        {
            // The host stops the recovery as soon as the last file is reported.
            Assert.Equal("Error: cancelled by user", Recover(dest, r => { if (r.location + 1 < r.length) return true; last = r.file; return false; }));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
        Assert.False(((AbstractFile)last!).recovered);
        Assert.Equal(1UL, SessionManager.shared.selectedFiles);
    }
}
