using System.Text;
using Claunia.PropertyList;
using NortaRo;
using Xunit;

/// <summary>
/// Camera media recovery. The camera scan (Scanner.beginScan with stGPRScan and the
/// parameters GPRStartView gives) rebuilds an MP4 whose clusters another file's clusters split,
/// and the recovery writes it whole.
/// </summary>
[Collection("DisksEnumerator.selected")]
public class CameraRecoveryTests : AttachedDiskTest
{
    const int Cluster = 32 * 1024;      // 64 sectors, the scan's own default

    public CameraRecoveryTests() : base("gpr-")
    {
    }

    static byte[] Box(string type, params byte[][] content)
    {
        var body = content.SelectMany(b => b).ToArray();
        return BE((uint)(body.Length + 8)).Concat(Encoding.ASCII.GetBytes(type)).Concat(body).ToArray();
    }

    static byte[] BE(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    static byte[] Full(params uint[] words) => new byte[4].Concat(words.SelectMany(BE)).ToArray();

    /// <summary>
    /// An H.264 MP4: frames of 6 to 12 KiB, each one NAL unit (an IDR slice, then others), one
    /// frame a chunk; the moov before the mdat, or after it as action cameras write it.
    /// </summary>
    static byte[] MakeMp4(int frames, int seed, bool moovFirst = true, string? firmware = null)
    {
        var rnd = new Random(seed);
        var data = new List<byte[]>();
        for (int i = 0; i < frames; i++)
        {
            var nal = new byte[6000 + rnd.Next(6000)];
            rnd.NextBytes(nal);
            nal[0] = (byte)(i == 0 ? 0x65 : 0x41);
            data.Add(BE((uint)nal.Length).Concat(nal).ToArray());
        }
        var ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"), BE(0x200), Encoding.ASCII.GetBytes("isomavc1"));
        byte[] Moov(uint firstOffset)
        {
            var offsets = new List<uint>();
            uint at = firstOffset;
            foreach (var f in data) { offsets.Add(at); at += (uint)f.Length; }
            var avcC = Box("avcC", new byte[] { 1, 0x64, 0, 0x1F, 0xFF, 0xE1, 0, 4, 0x67, 0x64, 0, 0x1F, 1, 0, 2, 0x68, 0xEE });
            var avc1 = Box("avc1", new byte[6], new byte[] { 0, 1 }, new byte[16], new byte[] { 0, 64, 0, 48 },
                BE(0x480000), BE(0x480000), new byte[4], new byte[] { 0, 1 }, new byte[32], new byte[] { 0, 0x18, 0xFF, 0xFF }, avcC);
            var stbl = Box("stbl",
                Box("stsd", Full(1), avc1),
                Box("stsz", Full(new uint[] { 0, (uint)frames }.Concat(data.Select(f => (uint)f.Length)).ToArray())),
                Box("stsc", Full(1, 1, 1, 1)),
                Box("stco", Full(new[] { (uint)frames }.Concat(offsets).ToArray())));
            var hdlr = Box("hdlr", Full(0), Encoding.ASCII.GetBytes("vide"), new byte[13]);
            var udta = firmware == null ? Array.Empty<byte>() : Box("udta", Box("FIRM", Encoding.ASCII.GetBytes(firmware)));
            return Box("moov", Box("mvhd", Full(0, 0, 1000, 1000 * (uint)frames / 30, 0x10000), new byte[80]),
                Box("trak", Box("mdia", hdlr, Box("minf", stbl))), udta);
        }
        int moovSize = Moov(0).Length;
        var mdat = Box("mdat", data.ToArray());
        if (!moovFirst)
            return ftyp.Concat(mdat).Concat(Moov((uint)(ftyp.Length + 8))).ToArray();
        return ftyp.Concat(Moov((uint)(ftyp.Length + moovSize + 8))).Concat(mdat).ToArray();
    }

    /// <summary>
    /// Writes the image, attaches it and runs the camera scan with the cluster size and start
    /// (sectors) the user gave, -1 for "auto" as GPRStartView passes it.
    /// </summary>
    void Scan(byte[] image, long clusterSize = -1, long clusterStart = -1)
    {
        var path = Path.Combine(dir, "card.img");
        File.WriteAllBytes(path, image);
        disk = DisksEnumerator.shared.AttachImage(path);
        Assert.NotNull(disk);
        DisksEnumerator.shared.selected = disk;
        var parameters = new NSDictionary { { "CameraType", -1L }, { "ClusterSize", clusterSize }, { "ClusterStart", clusterStart } };
        Assert.Null(Run(c => Scanner.shared.beginScan(ScanType.stGPRScan, r => true, parameters, c)));
    }

    /// <summary>
    /// Camera writes at 32 KiB clusters (the scan's default grid), the moov first or last; and at
    /// 16 KiB clusters, which the user gives.
    /// </summary>
    [Theory]
    [InlineData(true, -1)]
    [InlineData(false, -1)]
    [InlineData(false, 32)]
    public void InterleavedVideoIsRebuiltAndRecoveredWhole(bool moovFirst, int userClusterSectors)
    {
        int cluster = userClusterSectors > 0 ? userClusterSectors * 512 : Cluster;
        var mp4 = MakeMp4(40, 1, moovFirst);
        int videoClusters = (mp4.Length + cluster - 1) / cluster;
        var other = new byte[videoClusters * cluster];
        new Random(2).NextBytes(other);
        // Clusters: empty, then the video's and the other file's in turn, then empty.
        var image = new byte[(2 * videoClusters + 4) * cluster];
        for (int k = 0; k < videoClusters; k++)
        {
            int n = Math.Min(cluster, mp4.Length - k * cluster);
            Array.Copy(mp4, k * cluster, image, (1 + 2 * k) * cluster, n);
            Array.Copy(other, k * cluster, image, (2 + 2 * k) * cluster, cluster);
        }
        if (userClusterSectors > 0)
            Scan(image, userClusterSectors, 0);
        else
            Scan(image);

        Assert.Null(Run(c => SessionManager.shared.updateFiles(null, c)));
        SessionManager.shared.structuredFiles().Mark = true;
        var dest = Path.Combine(dir, "out");
        Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
        var written = Directory.GetFiles(dest, "*.mp4", SearchOption.AllDirectories);
        var file = Assert.Single(written);
        Assert.Equal(mp4, File.ReadAllBytes(file));
    }

    [Fact]
    public void DeletedVideoOnACardIsRebuiltWithTheCardsClusterSize()
    {
        // A FAT12 card with 16 KiB clusters; a deleted video's clusters lie in its free space
        // with another file's between them.
        var image = DiskImages.MakeFs(dir, "mkfs.fat", "-F 12 -s 32 -n CARD {0}", 16384);
        int dataStart = (BitConverter.ToUInt16(image, 14) + image[16] * BitConverter.ToUInt16(image, 22)) * 512
                        + BitConverter.ToUInt16(image, 17) * 32;
        const int cluster = 16 * 1024;
        var mp4 = MakeMp4(40, 3, false);
        var other = new byte[mp4.Length + cluster];
        new Random(4).NextBytes(other);
        for (int k = 0; k * cluster < mp4.Length; k++)
        {
            Array.Copy(mp4, k * cluster, image, dataStart + (10 + 2 * k) * cluster, Math.Min(cluster, mp4.Length - k * cluster));
            Array.Copy(other, k * cluster, image, dataStart + (11 + 2 * k) * cluster, cluster);
        }
        Scan(image);

        Assert.Null(Run(c => SessionManager.shared.updateFiles(null, c)));
        SessionManager.shared.structuredFiles().Mark = true;
        var dest = Path.Combine(dir, "out");
        Assert.Null(Run(c => SessionManager.shared.recoverFiles(dest, r => true, c)));
        Assert.Equal(mp4, File.ReadAllBytes(Assert.Single(Directory.GetFiles(dest, "*.mp4", SearchOption.AllDirectories))));
    }

    [Fact]
    public void ClusterLayoutAndCameraTypeComeFromTheVideosFound()
    {
        // Cluster area at sector 32, clusters of 64 sectors; videos start in clusters 1, 4 and 9,
        // two from a Hero9, one from a Hero8.
        const int start = 32 * 512;
        var image = new byte[start + 12 * Cluster];
        foreach (int k in new[] { 1, 4, 9 })
            MakeMp4(3, k, firmware: k == 4 ? "HD8.01.02.51.00" : "HD9.01.01.60.00").CopyTo(image, start + k * Cluster);
        Scan(image);

        var suggested = Scanner.shared.gprScanner.SuggestedClusterParameters;
        Assert.Equal(new ClusterParametersSuggested(64, 32, 3), suggested[0]);
        // The others are offered to the user.
        Assert.True(suggested.Count > 1 && Scanner.shared.gprScanner.IsNeedToNotifyAboutOtherAvailableClusterParams);
        // The scan rebuilds with that layout: each video from its own cluster.
        Assert.Null(Run(c => SessionManager.shared.updateFiles(null, c)));
        Assert.Equal(3, Files(SessionManager.shared.structuredFiles()).Count(f => f.name.EndsWith(".mp4")));
        // The camera types the host is told of: by the videos' firmware, most found first.
        Assert.Equal(new[] { GprCameraType.Hero9, GprCameraType.Hero8 }, Scanner.shared.gprScanner.CameraTypesDetectedSorted.Select(kv => kv.Key));
        Assert.Equal(GprCameraType.Hero9, Scanner.shared.gprScanner.CameraType);
    }
}
