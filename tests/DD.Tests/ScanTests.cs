using NortaRo;
using Xunit;

/// <summary>Quick and deep scans of an image, through Scanner.shared.beginScan.</summary>
[Collection("DisksEnumerator.selected")]
public class ScanTests
{
    static List<(string path, ulong size, ulong start)> Found()
    {
        ScanImage.Update();
        return ScanImage.Files(SessionManager.shared.structuredFiles()).Select(f => (f.fileName, f.size, f.startBlock)).ToList();
    }

    [Fact]
    public void QuickScanListsLiveAndDeletedFilesDeepScanCarvesPngJpegPdfZipDocx()
    {
        using var img = new ScanImage();
        Assert.Null(ScanImage.Scan(ScanType.QuickScan));
        var quick = Found();
        string live = "\\" + Localizer.LocalizeString("msg3508"), deleted = "\\" + Localizer.LocalizeString("msg3506");
        Assert.Contains((live + "\\DOCS\\KEEP.DAT", 5000UL), quick.Select(f => (f.path, f.size)));
        // FAT keeps a deleted name without its first letter.
        Assert.Contains((deleted + "\\DOCS\\_ONE.DAT", 3000UL), quick.Select(f => (f.path, f.size)));
        Assert.Equal(2, quick.Count(f => f.path.EndsWith(".DAT")));
        // TSK's entry for the volume label (TESTVOL) is no file.
        Assert.DoesNotContain(quick, f => f.path.Contains("Volume Label"));

        Assert.Null(ScanImage.Scan(ScanType.DeepScan));
        var deep = Found();
        // Carved files go under the identified-files group, in a folder named by their type.
        string carved = "\\" + Localizer.LocalizeString("msg2650") + "\\";
        var byFolder = deep.Select(f => (f.path.Substring(0, f.path.LastIndexOf('\\') + 1), f.size, f.start)).ToList();
        Assert.Contains((carved + "png\\", (ulong)ScanImage.Png.Length, (ulong)(ScanImage.PngAt / ScanImage.Sector)), byFolder);
        Assert.Contains((carved + "jpg\\", (ulong)ScanImage.Jpeg.Length, (ulong)(ScanImage.JpegAt / ScanImage.Sector)), byFolder);
        Assert.Contains((carved + "pdf\\", (ulong)ScanImage.Pdf.Length, (ulong)(ScanImage.PdfAt / ScanImage.Sector)), byFolder);
        // The ZIP (its sizes after each entry's data, a comment at its end) and the DOCX (a ZIP
        // named by its content types) in full.
        foreach (var (ext, data, at) in new[] { ("zip", ScanImage.Zip, ScanImage.ZipAt), ("docx", ScanImage.Docx, ScanImage.DocxAt) })
        {
            Assert.Contains((carved + ext + "\\", (ulong)data.Length, (ulong)(at / ScanImage.Sector)), byFolder);
            using var stream = new DDIOStream(ScanImage.Files(SessionManager.shared.structuredFiles()).Single(f => f.name.EndsWith("." + ext)));
            var bytes = new byte[data.Length + 10];
            Assert.Equal(data.Length, stream.Read(bytes, 0, bytes.Length));
            Assert.Equal(data, bytes.Take(data.Length));
        }
        Assert.Equal(2UL, SessionManager.shared.countForFileGroup(FileGroupType.Pictures));
        Assert.True(SessionManager.shared.scanComplete);
    }

    [Fact]
    public void WholeDiskListsTheFileSystemOfItsPartitionAndCarvesAtDiskOffsets()
    {
        using var img = new ScanImage(partitioned: true);
        Assert.Null(ScanImage.Scan(ScanType.MegaScan));
        var found = Found();
        Assert.Contains(("\\" + Localizer.LocalizeString("msg3508") + "\\TESTVOL\\DOCS\\KEEP.DAT", 5000UL), found.Select(f => (f.path, f.size)));
        foreach (var (ext, at) in new[] { ("png", ScanImage.PngAt), ("zip", ScanImage.ZipAt), ("docx", ScanImage.DocxAt) })
            Assert.Contains(found, f => f.path.EndsWith("." + ext) && f.start == (ulong)((ScanImage.PartAt + at) / ScanImage.Sector));
        var keep = ScanImage.Files(SessionManager.shared.structuredFiles()).Single(f => f.name == "KEEP.DAT");
        using var stream = new DDIOStream(keep);
        var bytes = new byte[ScanImage.Kept.Length];
        Assert.Equal(bytes.Length, stream.Read(bytes, 0, bytes.Length));
        Assert.Equal(ScanImage.Kept, bytes);
    }

    [Fact]
    public void FreeSpaceOnlyScanLeavesOutTheBlocksOfListedFiles()
    {
        using var img = new ScanImage(pngFile: true);
        try
        {
            Scanner.shared.scanFreeSpaceOnly = true;
            Assert.Null(ScanImage.Scan(ScanType.MegaScan));
        }
        finally
        {
            Scanner.shared.scanFreeSpaceOnly = false;
        }
        var found = Found();
        Assert.Contains(found, f => f.path.EndsWith("\\DOCS\\PIC.PNG"));
        // The PNG in the free space is carved; the one in PIC.PNG's blocks is not.
        Assert.Equal(ScanImage.PngAt / ScanImage.Sector, (long)Assert.Single(found, f => f.path.EndsWith(".png")).start);
    }

    [Fact]
    public void PdfCutShortByTheEndOfTheSourceIsNotGivenItsFullSize()
    {
        using var img = new ScanImage(length: ScanImage.PdfAt + 100);
        Assert.Null(ScanImage.Scan(ScanType.DeepScan));
        var deep = Found();
        Assert.Contains(deep, f => f.path.EndsWith(".png") && f.size == (ulong)ScanImage.Png.Length);
        Assert.DoesNotContain(deep, f => f.path.EndsWith(".pdf") && f.size > 100);
    }

    [Fact]
    public void CancelledDeepScanStopsEarlyAndResumesWhereItStopped()
    {
        using var img = new ScanImage(length: 256L << 20);
        ScanImage.Scan(ScanType.DeepScan, r => false);
        Assert.True(Scanner.shared.userCancelled);
        Assert.False(SessionManager.shared.scanComplete);
        Assert.True(Scanner.shared.canResume);
        // Scanning the same source again goes on in the same session, to the end.
        Assert.Null(ScanImage.Scan(ScanType.DeepScan));
        Assert.True(SessionManager.shared.scanComplete);
        Assert.Equal(5, Found().Count(f => f.start * ScanImage.Sector >= ScanImage.ZipAt));
    }
}
