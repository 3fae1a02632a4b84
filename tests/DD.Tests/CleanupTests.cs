using System.Collections.Concurrent;
using NortaRo;
using NortaRo.Cleanup;
using NortaRo.Cleanup.Remover;
using Xunit;

// Clean up: the size analysis and the removal, through the NortaRo engine as the
// clean-up screens call it (FolderSizeScanner.Scan, FileRemover, ExistingFolder.removeObject).
public class CleanupTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "cleanup-" + Guid.NewGuid().ToString("N"));
    readonly ConcurrentDictionary<string, AbstractFSObject> files = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, AbstractFSObject> folders = new(StringComparer.OrdinalIgnoreCase);

    public CleanupTests()
    {
        Write("big.bin", 10000);
        Write(Path.Combine("docs", "a.txt"), 3000);
        Write(Path.Combine("docs", "deep", "b.txt"), 500);
        Directory.CreateDirectory(Path.Combine(root, "empty"));
        Directory.CreateDirectory(Path.Combine(root, "moved"));
    }

    public void Dispose() => Directory.Delete(root, true);

    void Write(string name, int size)
    {
        string path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
    }

    ExistingFolder Scan()
    {
        var reports = 0;
        var tree = FolderSizeScanner.Scan(root, range => { reports++; return true; }, files, folders, out string error);
        Assert.Null(error);
        Assert.True(reports > 0);
        return tree;
    }

    [Fact]
    public void ScanGivesSizesCountsAndBiggestThenRemovalUpdatesTotals()
    {
        ExistingFolder tree = Scan();
        var docs = (ExistingFolder)folders[Path.Combine(root, "docs")];
        var deep = (ExistingFolder)folders[Path.Combine(root, "docs", "deep")];
        Assert.Equal((13500UL, 3UL), (tree.RawSize, tree.RawCount));
        Assert.Equal((3500UL, 2UL), (docs.RawSize, docs.RawCount));
        Assert.Equal((500UL, 1UL), (deep.RawSize, deep.RawCount));
        Assert.Equal(0UL, ((ExistingFolder)folders[Path.Combine(root, "empty")]).RawCount);
        Assert.Equal(3, files.Count);

        // The biggest files: the tree's list of all files, largest first.
        tree.allFiles.sort = FolderObjectSort.BySizeReverted;
        Assert.Equal(new[] { "big.bin", "a.txt", "b.txt" }, tree.allFiles.children.Select(f => f.name));

        // Remove a.txt for good and move big.bin to a folder; each leaves its parent as the
        // clean-up screen does on success.
        var a = (ExistingFile)files[Path.Combine(root, "docs", "a.txt")];
        var big = (ExistingFile)files[Path.Combine(root, "big.bin")];
        string moved = Path.Combine(root, "moved");
        Assert.Equal(FileRemover.S_OK, FileRemover.DeletePermanently(a.fileName, false));
        Assert.Equal(FileRemover.S_OK, FileRemover.MoveToFolder(big.fileName, false, moved));
        ((ExistingFolder)a.parent).removeObject(a);
        ((ExistingFolder)big.parent).removeObject(big);

        Assert.False(File.Exists(Path.Combine(root, "docs", "a.txt")));
        Assert.False(File.Exists(Path.Combine(root, "big.bin")));
        Assert.Equal(10000, new FileInfo(Path.Combine(moved, "big.bin")).Length);
        Assert.Equal((500UL, 1UL), (tree.RawSize, tree.RawCount));
        Assert.Equal((500UL, 1UL), (docs.RawSize, docs.RawCount));

        // A name already taken in the destination is refused, nothing is overwritten.
        Write("big.bin", 7);
        Assert.Equal(0x80270005u, FileRemover.MoveToFolder(Path.Combine(root, "big.bin"), false, moved));
        Assert.Equal(10000, new FileInfo(Path.Combine(moved, "big.bin")).Length);
    }

    [Fact]
    public void RemovedFileLeavesTheAllFilesListsOfItsAncestors()
    {
        ExistingFolder tree = Scan();
        var docs = (ExistingFolder)folders[Path.Combine(root, "docs")];
        var b = (ExistingFile)files[Path.Combine(root, "docs", "deep", "b.txt")];
        ((ExistingFolder)b.parent).removeObject(b);
        tree.allFiles.sort = FolderObjectSort.BySizeReverted;
        Assert.Equal(new[] { "big.bin", "a.txt" }, tree.allFiles.children.Select(f => f.name));
        Assert.Equal(new[] { "a.txt" }, docs.allFiles.children.Select(f => f.name));
    }

    [Fact]
    public void PathsGoneSinceTheScanReportTheirNotFoundErrors()
    {
        Scan();
        var b = (ExistingFile)files[Path.Combine(root, "docs", "deep", "b.txt")];
        var deep = (ExistingFolder)folders[Path.Combine(root, "docs", "deep")];
        Directory.Delete(Path.Combine(root, "docs"), true);

        // 0x80070002 and 0x80070003 are CopyEngineResult.FileNotFound and PathNotFound, the
        // keys of their texts in CleanupScanner.OperationErrors.
        Assert.Equal(0x80070002u, FileRemover.DeletePermanently(b.fileName, false));
        Assert.Equal(0x80070002u, FileRemover.MoveToFolder(b.fileName, false, Path.Combine(root, "moved")));
        Assert.Equal(0x80070003u, FileRemover.DeletePermanently(deep.fileName, true));
        Assert.Equal(0x80070003u, FileRemover.MoveToFolder(deep.fileName, true, Path.Combine(root, "moved")));
    }

    [Fact]
    public void StoppedScanGivesNoTree()
    {
        // The screen's cancel: progress answers false.
        Assert.Null(FolderSizeScanner.Scan(root, range => false, files, folders, out string error));
        Assert.Null(error);
    }
}
