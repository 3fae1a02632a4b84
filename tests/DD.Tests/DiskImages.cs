using System.Diagnostics;

/// <summary>
/// Small disk images for the t1 tests: file systems made by the Debian tools (tests/setup/t1.sh)
/// and DOS partition tables written here.
/// </summary>
static class DiskImages
{
    public const int Sector = 512;

    /// <summary>
    /// A file system of the given size (KiB) made by a mkfs tool, then changed by the tools of
    /// then (such as ntfscp); "{0}" in args is the file.
    /// </summary>
    public static byte[] MakeFs(string dir, string tool, string args, int kib, params (string tool, string args)[] then)
    {
        var file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".fs");
        using (var f = new FileStream(file, FileMode.CreateNew)) f.SetLength(kib * 1024L);
        Run(tool, string.Format(args, file));
        foreach (var t in then) Run(t.tool, string.Format(t.args, file));
        var bytes = File.ReadAllBytes(file);
        File.Delete(file);
        return bytes;
    }

    public static void Run(string tool, string args)
    {
        var psi = new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd();
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new Exception(tool + " " + args + ": " + err);
    }

    /// <summary>A DOS partition table (up to four primary entries: type, first sector, sectors).</summary>
    public static void WriteMbr(byte[] image, params (byte type, uint start, uint sectors)[] parts)
    {
        for (int i = 0; i < parts.Length; i++)
        {
            int e = 446 + 16 * i;
            image[e + 1] = 0xFE; image[e + 2] = 0xFF; image[e + 3] = 0xFF; // CHS: use the LBA fields
            image[e + 4] = parts[i].type;
            image[e + 5] = 0xFE; image[e + 6] = 0xFF; image[e + 7] = 0xFF;
            BitConverter.GetBytes(parts[i].start).CopyTo(image, e + 8);
            BitConverter.GetBytes(parts[i].sectors).CopyTo(image, e + 12);
        }
        image[510] = 0x55; image[511] = 0xAA;
    }
}
