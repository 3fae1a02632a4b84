#nullable enable
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using NortaRo;
using Xunit;

// The engine is a set of shared instances (DisksEnumerator.shared, Scanner.shared,
// SessionManager.shared): tests in different collections that attach, select and scan disks
// would see each other's disks and sessions, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A small FAT image the scan tests share: two files in its file system (one of them deleted)
/// and, in its free space, a PNG, a JPEG, a PDF, a ZIP and a DOCX; attached and selected as the app does, and
/// scanned through Scanner.shared.
/// </summary>
sealed class ScanImage : IDisposable
{
    public const int Sector = 512, PartAt = 1 << 20;
    public const long PngAt = 2 << 20, JpegAt = (2 << 20) + 64 * 1024, PdfAt = (2 << 20) + 128 * 1024;
    public const long ZipAt = 1 << 20, DocxAt = (1 << 20) + 64 * 1024;
    public static readonly byte[] Kept = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
    public static readonly byte[] Gone = Enumerable.Range(0, 3000).Select(i => (byte)(i * 13 + 1)).ToArray();
    public static readonly byte[] Png = MakePng(), Jpeg = MakeJpeg(), Pdf = MakePdf(), Zip = MakeZip(), Docx = MakeDocx();

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "scanimg-" + Guid.NewGuid().ToString("N"));
    public readonly string Path_;
    public DiskInfo Disk = null!;

    /// <summary>
    /// Makes the image (4 MiB, FAT16, 512-byte clusters): KEEP.DAT and GONE.DAT (deleted) in
    /// DOCS, the carved formats at fixed places past them; length cuts the image short or makes
    /// it longer (zeros). partitioned puts the file system in a partition at 1 MiB of a disk;
    /// pngFile adds the PNG as the live file DOCS/PIC.PNG.
    /// </summary>
    public ScanImage(long length = 0, bool partitioned = false, bool pngFile = false)
    {
        Directory.CreateDirectory(Dir);
        Path_ = Path.Combine(Dir, "disk.img");
        Run("mkfs.fat", $"-C -F 16 -s 1 -S {Sector} -n TESTVOL {Path_} 4096");
        File.WriteAllBytes(Path.Combine(Dir, "keep.dat"), Kept);
        File.WriteAllBytes(Path.Combine(Dir, "gone.dat"), Gone);
        Run("mmd", $"-i {Path_} ::/DOCS");
        Run("mcopy", $"-i {Path_} {Dir}/keep.dat ::/DOCS/KEEP.DAT");
        Run("mcopy", $"-i {Path_} {Dir}/gone.dat ::/DOCS/GONE.DAT");
        Run("mdel", $"-i {Path_} ::/DOCS/GONE.DAT");
        if (pngFile)
        {
            File.WriteAllBytes(Path.Combine(Dir, "pic.png"), Png);
            Run("mcopy", $"-i {Path_} {Dir}/pic.png ::/DOCS/PIC.PNG");
        }
        using (var fs = new FileStream(Path_, FileMode.Open))
        {
            foreach (var (at, data) in new[] { (PngAt, Png), (JpegAt, Jpeg), (PdfAt, Pdf), (ZipAt, Zip), (DocxAt, Docx) })
            {
                fs.Position = at;
                fs.Write(data);
            }
            if (length > 0) fs.SetLength(length);
        }
        if (partitioned)
        {
            var fat = File.ReadAllBytes(Path_);
            var disk = new byte[PartAt + fat.Length];
            fat.CopyTo(disk, PartAt);
            DiskImages.WriteMbr(disk, (0x06, PartAt / Sector, (uint)(fat.Length / Sector)));
            File.WriteAllBytes(Path_, disk);
        }
        Attach();
    }

    /// <summary>Attaches the image as the attach command does and selects it.</summary>
    public void Attach()
    {
        Disk = DisksEnumerator.shared.AttachImage(Path_) ?? throw new Exception("the image did not open");
        DisksEnumerator.shared.selected = Disk;
    }

    static void Run(string tool, string args)
    {
        var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception(tool + " " + args + ": " + err.Result);
    }

    /// <summary>Runs a scan as the app does and waits for its end; returns what complete got.</summary>
    public static string? Scan(ScanType type, Func<NortaRo.Range, bool>? progress = null)
    {
        string? result = "no answer";
        using var done = new ManualResetEventSlim();
        Scanner.shared.beginScan(type, r => progress?.Invoke(r) ?? true, err => { result = err; done.Set(); });
        if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("the scan did not end");
        return result;
    }

    /// <summary>Rebuilds the results with the session's filters and waits.</summary>
    public static void Update()
    {
        string? result = "no answer";
        using var done = new ManualResetEventSlim();
        SessionManager.shared.updateFiles(null, err => { result = err; done.Set(); });
        if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("updateFiles did not end");
        Assert.Null(result);
    }

    /// <summary>The files of a results tree, with their paths.</summary>
    public static List<AbstractFile> Files(AbstractFolder folder)
    {
        var list = new List<AbstractFile>();
        for (long i = 0; i < folder.childrenCount; i++)
        {
            var o = folder.childAtIndex(i);
            if (o is AbstractFile f) list.Add(f);
            else if (o is AbstractFolder sub) list.AddRange(Files(sub));
        }
        return list;
    }

    public void Dispose()
    {
        SessionManager.shared.cleanScanSession();   // closes the session's working file
        if (Disk != null) DisksEnumerator.shared.DetachDisk(Disk);
        DisksEnumerator.shared.selected = null;
        Directory.Delete(Dir, true);
    }

    static byte[] Chunk(string type, byte[] data)
    {
        var b = new List<byte>();
        b.AddRange(BitConverter.GetBytes(data.Length).Reverse());
        var td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        b.AddRange(td);
        b.AddRange(BitConverter.GetBytes(DiskImages.Crc32(td)).Reverse());
        return b.ToArray();
    }

    /// <summary>A 16x16 grey PNG.</summary>
    static byte[] MakePng()
    {
        var ihdr = new byte[] { 0, 0, 0, 16, 0, 0, 0, 16, 8, 0, 0, 0, 0 };
        var raw = new byte[16 * 17];
        for (int i = 0; i < raw.Length; i++) raw[i] = (byte)(i % 17 == 0 ? 0 : i);
        var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw);
        return new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }
            .Concat(Chunk("IHDR", ihdr)).Concat(Chunk("IDAT", ms.ToArray())).Concat(Chunk("IEND", Array.Empty<byte>())).ToArray();
    }

    /// <summary>A baseline JPEG's markers: JFIF, a table, a frame, a scan with data, the end.</summary>
    static byte[] MakeJpeg()
    {
        var b = new List<byte> { 0xFF, 0xD8 };
        void Seg(byte m, byte[] d) { b.AddRange(new byte[] { 0xFF, m, (byte)((d.Length + 2) >> 8), (byte)(d.Length + 2) }); b.AddRange(d); }
        Seg(0xE0, new byte[] { (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
        Seg(0xDB, new byte[] { 0 }.Concat(Enumerable.Repeat((byte)1, 64)).ToArray());
        Seg(0xC0, new byte[] { 8, 0, 16, 0, 16, 1, 1, 0x11, 0 });
        var ht = new byte[17 + 1]; ht[0] = 0; ht[1] = 1; ht[17] = 0;
        Seg(0xC4, ht);
        Seg(0xDA, new byte[] { 1, 1, 0, 0, 63, 0 });
        for (int i = 0; i < 3000; i++) b.Add((byte)(i % 251 == 0xFF ? 0 : (i * 31) % 251));
        b.AddRange(new byte[] { 0xFF, 0xD9 });
        return b.ToArray();
    }

    static byte[] MakePdf()
    {
        var s = new StringBuilder("%PDF-1.4\n");
        var offs = new List<int>();
        void Obj(string body) { offs.Add(s.Length); s.Append($"{offs.Count} 0 obj\n{body}\nendobj\n"); }
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj("<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        Obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>");
        int xref = s.Length;
        s.Append($"xref\n0 {offs.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offs) s.Append($"{o:D10} 00000 n \n");
        s.Append($"trailer\n<< /Size {offs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(s.ToString());
    }

    /// <summary>
    /// A ZIP written as to a pipe (each entry's sizes in a descriptor after its data), with a
    /// comment after its end record.
    /// </summary>
    static byte[] MakeZip()
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(new WriteOnly(ms), ZipArchiveMode.Create) { Comment = "DD test archive" })
        {
            foreach (var (name, data) in new[] { ("a.bin", Gone), ("b/c.txt", Encoding.ASCII.GetBytes(string.Join(",", Enumerable.Range(0, 2000)))) })
            {
                using var e = zip.CreateEntry(name).Open();
                e.Write(data);
            }
        }
        return ms.ToArray();
    }

    /// <summary>A DOCX: its content types, its relationships and a one-paragraph document.</summary>
    static byte[] MakeDocx()
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var (name, text) in new[] {
                ("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
                ("_rels/.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
                ("word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>DD</w:t></w:r></w:p></w:body></w:document>") })
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
        }
        return ms.ToArray();
    }

    /// <summary>A stream that can only be written forwards, as a pipe.</summary>
    sealed class WriteOnly(Stream to) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) => to.Write(buffer, offset, count);
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
