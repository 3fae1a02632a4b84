#nullable enable
using System.Security.Principal;
using DokanNet;
using NortaRo;
using Xunit;

/// <summary>The Dokan file-system callbacks of a mounted session (MountSession), called as the driver would.</summary>
[Collection("DisksEnumerator.selected")]
public class MountTests : IDisposable
{
    readonly ScanImage img = new ScanImage();
    readonly IDokanOperations fs = (IDokanOperations)Activator.CreateInstance(typeof(DDIOStream).Assembly.GetType("NortaRo.MountSession")!, true)!;

    public MountTests()
    {
        Assert.Null(ScanImage.Scan(ScanType.MegaScan));
        ScanImage.Update();
    }

    public void Dispose() => img.Dispose();

    sealed class Info : IDokanFileInfo
    {
        public object? Context { get; set; }
        public bool DeletePending { get; set; }
        public bool IsDirectory { get; set; }
        public bool NoCache => false;
        public bool PagingIo => false;
        public int ProcessId => 1;
        public bool SynchronousIo => false;
        public bool WriteToEndOfFile => false;
        public WindowsIdentity GetRequestor() => throw new NotSupportedException();
        public bool TryResetTimeout(int milliseconds) => false;
    }

    [Fact]
    public void ListsTheResultsFoldersAndFilesAndReadsAFile()
    {
        string carved = "\\" + Localizer.LocalizeString("msg2650");
        Assert.Equal(DokanResult.Success, fs.FindFiles("\\", out var top, new Info()));
        Assert.Contains(top, f => f.FileName == carved.TrimStart('\\') && f.Attributes.HasFlag(FileAttributes.Directory));
        Assert.Equal(DokanResult.Success, fs.FindFiles(carved + "\\pdf", out var pdfs, new Info()));
        var pdf = Assert.Single(pdfs);
        Assert.Equal(ScanImage.Pdf.Length, pdf.Length);

        string path = carved + "\\pdf\\" + pdf.FileName;
        Assert.Equal(DokanResult.Success, fs.GetFileInformation(path, out var fi, new Info()));
        Assert.Equal(ScanImage.Pdf.Length, fi.Length);
        var info = new Info();
        Assert.Equal(DokanResult.Success, fs.CreateFile(path, DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, 0, info));
        var buf = new byte[100];
        Assert.Equal(DokanResult.Success, fs.ReadFile(path, buf, out int read, 10, info));
        Assert.Equal(100, read);
        Assert.Equal(ScanImage.Pdf.Skip(10).Take(100), buf);

        var dir = new Info();
        Assert.Equal(DokanResult.Success, fs.CreateFile(carved + "\\pdf", DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, 0, dir));
        Assert.True(dir.IsDirectory);
    }

    [Fact]
    public void PathThatIsNotInTheResultsIsNotFound()
    {
        string missing = "\\" + Localizer.LocalizeString("msg2650") + "\\pdf\\none.pdf";
        Assert.Equal(DokanResult.FileNotFound, fs.GetFileInformation(missing, out _, new Info()));
        Assert.Equal(DokanResult.FileNotFound, fs.CreateFile(missing, DokanNet.FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, 0, new Info()));
        Assert.Equal(DokanResult.FileNotFound, fs.GetFileInformation("\\nowhere\\x.txt", out _, new Info()));
    }
}
