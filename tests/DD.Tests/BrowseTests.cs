using NortaRo;
using Xunit;

/// <summary>The filters, marks and the stream of a found file, after a scan of all methods.</summary>
[Collection("DisksEnumerator.selected")]
public class BrowseTests : IDisposable
{
    readonly ScanImage img = new ScanImage();
    static SessionManager S => SessionManager.shared;

    public BrowseTests() => Assert.Null(ScanImage.Scan(ScanType.MegaScan));

    public void Dispose()
    {
        S.filterGroup = FileGroupType.AllFiles;
        S.filterExts = null;
        S.filterExtsExclude = false;
        S.filterSearch = null;
        S.filterSizeMin = S.filterSizeMax = null;
        img.Dispose();
    }

    static string[] Shown()
    {
        ScanImage.Update();
        return ScanImage.Files(S.structuredFiles()).Select(f => f.name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    static AbstractFile Carved(string ext) => ScanImage.Files(S.structuredFiles()).Single(f => f.name.EndsWith("." + ext));

    [Fact]
    public void FiltersByGroupExtensionNameAndSizeMarksAGroupAndReadsAFile()
    {
        Assert.Equal(7, Shown().Length);
        S.filterGroup = FileGroupType.Pictures;
        Assert.Equal(new[] { "jpg", "png" }, Shown().Select(n => n[^3..]).ToArray());
        S.filterGroup = FileGroupType.AllFiles;
        S.filterExts = new[] { "PDF" };
        Assert.Single(Shown(), n => n.EndsWith(".pdf"));
        S.filterExtsExclude = true;
        Assert.Equal(6, Shown().Length);
        S.filterExts = null;
        S.filterSearch = "keep";
        Assert.Equal(new[] { "KEEP.DAT" }, Shown());
        S.filterSearch = "*.?at";
        Assert.Equal(new[] { "KEEP.DAT", "_ONE.DAT" }, Shown());
        S.filterSearch = null;
        S.filterSizeMin = 3000UL;
        S.filterSizeMax = (ulong)ScanImage.Jpeg.Length;
        Assert.Equal(2, Shown().Length);
        S.filterSizeMin = S.filterSizeMax = null;
        Assert.Equal(7, Shown().Length);

        // Marking the group of carved files selects its files and sums their sizes; clearing
        // the whole tree leaves none.
        var carved = Carved("png").parent.parent;
        Assert.Equal(0UL, S.selectedFiles);
        S.SetMark(new AbstractFSObject[] { carved }, true);
        Assert.Equal(5UL, S.selectedFiles);
        Assert.Equal((ulong)(ScanImage.Png.Length + ScanImage.Jpeg.Length + ScanImage.Pdf.Length + ScanImage.Zip.Length + ScanImage.Docx.Length), S.selectedSize);
        Assert.Equal(FSObjectMark.Partial, S.structuredFiles().mark);
        S.structuredFiles().Mark = false;
        Assert.Equal(0UL, S.selectedSize);

        using var stream = new DDIOStream(Carved("pdf"));
        var bytes = new byte[ScanImage.Pdf.Length + 10];
        Assert.Equal(ScanImage.Pdf.Length, stream.Read(bytes, 0, bytes.Length));
        Assert.Equal(ScanImage.Pdf, bytes.Take(ScanImage.Pdf.Length));
        stream.Position = 5;
        Assert.Equal(ScanImage.Pdf[5], (byte)stream.ReadByte());
    }

    [Fact]
    public void EmptySearchShowsAllAndSizeRangeWithMinAboveMaxShowsNone()
    {
        S.filterSearch = "";
        Assert.Equal(7, Shown().Length);
        S.filterSizeMin = 4000UL;
        S.filterSizeMax = 1000UL;
        Assert.Empty(Shown());
    }

    [Fact]
    public void PlainListSortsBySizeBothWays()
    {
        ScanImage.Update();
        var plain = S.plainFiles();
        ulong[] Sizes() => Enumerable.Range(0, (int)plain.childrenCount).Select(i => ((AbstractFile)plain.childAtIndex(i)).size).ToArray();
        plain.sort = FolderObjectSort.Size;
        Assert.Equal(Sizes().OrderBy(x => x), Sizes());
        Assert.Equal(7, Sizes().Length);
        plain.sort = FolderObjectSort.SizeReverse;
        Assert.Equal(Sizes().OrderByDescending(x => x), Sizes());
    }
}
