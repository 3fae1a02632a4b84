using System.Diagnostics;

/// <summary>
/// Small disk images for the tests: file systems made by the Debian tools (tests/setup/disk-images.sh)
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

    /// <summary>
    /// A GUID partition table (protective MBR, header and 128 entries at sector 2; no backup
    /// copy): named partitions of basic data type (first sector, sectors).
    /// </summary>
    public static void WriteGpt(byte[] image, params (string name, ulong start, ulong sectors)[] parts)
    {
        ulong last = (ulong)image.Length / Sector - 1;
        WriteMbr(image, (0xEE, 1, (uint)last));
        var entries = new byte[128 * 128];
        var basicData = new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7").ToByteArray();
        for (int i = 0; i < parts.Length; i++)
        {
            int e = 128 * i;
            basicData.CopyTo(entries, e);
            Guid.NewGuid().ToByteArray().CopyTo(entries, e + 16);
            BitConverter.GetBytes(parts[i].start).CopyTo(entries, e + 32);
            BitConverter.GetBytes(parts[i].start + parts[i].sectors - 1).CopyTo(entries, e + 40);
            System.Text.Encoding.Unicode.GetBytes(parts[i].name).CopyTo(entries, e + 56);
        }
        var h = new byte[92];
        System.Text.Encoding.ASCII.GetBytes("EFI PART").CopyTo(h, 0);
        BitConverter.GetBytes(0x00010000u).CopyTo(h, 8);
        BitConverter.GetBytes(92u).CopyTo(h, 12);
        BitConverter.GetBytes(1ul).CopyTo(h, 24);
        BitConverter.GetBytes(last).CopyTo(h, 32);
        BitConverter.GetBytes(34ul).CopyTo(h, 40);
        BitConverter.GetBytes(last - 33).CopyTo(h, 48);
        Guid.NewGuid().ToByteArray().CopyTo(h, 56);
        BitConverter.GetBytes(2ul).CopyTo(h, 72);
        BitConverter.GetBytes(128u).CopyTo(h, 80);
        BitConverter.GetBytes(128u).CopyTo(h, 84);
        BitConverter.GetBytes(Crc32(entries)).CopyTo(h, 88);
        BitConverter.GetBytes(Crc32(h)).CopyTo(h, 16);
        h.CopyTo(image, Sector);
        entries.CopyTo(image, 2 * Sector);
    }

    /// <summary>The CRC-32 (IEEE) of d, as the GPT header and PNG chunks carry it.</summary>
    internal static uint Crc32(byte[] d)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte x in d)
        {
            c ^= x;
            for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (uint)-(int)(c & 1));
        }
        return ~c;
    }
}
