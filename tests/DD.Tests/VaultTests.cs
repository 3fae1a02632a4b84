using System.Reflection;
using NortaRo;
using VaultService;
using Xunit;

[Collection("DisksEnumerator.selected")]
public class VaultTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"));
    readonly string oldState = VaultServiceHost.stateDirectory;
    readonly FieldInfo adminField = typeof(DisksEnumerator).GetField("m_AdminAccess", BindingFlags.NonPublic | BindingFlags.Static)!;
    readonly object oldAdmin;

    public VaultTests()
    {
        // The service stand-in keeps its state in the test's folder; the library connects to it
        // again, as DisksEnumerator does at start.
        VaultServiceHost.stateDirectory = Path.Combine(dir, "service");
        oldAdmin = adminField.GetValue(null)!;
        adminField.SetValue(null, Activator.CreateInstance(oldAdmin.GetType(), true));
    }

    public void Dispose()
    {
        ((IDisposable)adminField.GetValue(null)!).Dispose();
        adminField.SetValue(null, oldAdmin);
        VaultServiceHost.stateDirectory = oldState;
        Directory.Delete(dir, true);
    }

    // An image with an MBR and one NTFS partition (made by mkntfs) from sector 2048; its volume
    // shows as mounted at V:, as Windows would give it.
    DiskInfo AttachVolume()
    {
        var part = Path.Combine(dir, "part.img");
        using (var f = File.Create(part)) f.SetLength(8 << 20);
        var psi = new System.Diagnostics.ProcessStartInfo("mkntfs") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in new[] { "-F", "-f", "-q", "-s", "512", "-p", "2048", part })
            psi.ArgumentList.Add(a);
        using var mk = System.Diagnostics.Process.Start(psi)!;
        mk.StandardError.ReadToEnd();
        mk.WaitForExit();
        Assert.Equal(0, mk.ExitCode);
        var mbr = new byte[512];
        mbr[446 + 4] = 0x07;
        BitConverter.GetBytes(2048).CopyTo(mbr, 446 + 8);
        BitConverter.GetBytes((8 << 20) / 512).CopyTo(mbr, 446 + 12);
        mbr[510] = 0x55;
        mbr[511] = 0xAA;
        var image = Path.Combine(dir, "disk.img");
        using (var img = File.Create(image))
        {
            img.Write(mbr);
            img.SetLength(2048 * 512);
            img.Position = 2048 * 512;
            using var p = File.OpenRead(part);
            p.CopyTo(img);
        }
        var disk = DisksEnumerator.shared.AttachImage(image);
        Assert.NotNull(disk);
        var volume = disk.children.Single();
        volume.VolumeDosPath = @"V:\";
        volume.DevicePath = @"\\?\Volume{" + Guid.NewGuid() + "}";
        return volume;
    }

    [Fact]
    public void ProtectionSettingsAreKeptByTheServiceAndDefaultsComeBack()
    {
        var disk = AttachVolume();
        try
        {
            Assert.True(disk.canProtected);
            Assert.False(disk.isProtected);
            var defaults = disk.vaultConf;

            // As ProtectViewModel does: turn protection on, add a folder and an exclusion pattern.
            var vc = disk.vaultConf;
            vc.isActive = true;
            Assert.True(vc.write());
            vc.folders.Add(@"V:\Documents");
            vc.patterns.Add("*.bak");
            vc.patternFlags.Add(VaultServiceHost.FilterFile | VaultServiceHost.FilterPath);
            Assert.True(vc.write());

            var back = disk.vaultConf;
            Assert.True(disk.isProtected);
            Assert.True(back.isActive);
            Assert.Equal(vc.folders, back.folders);
            Assert.Contains(@"V:\Documents", back.folders);
            Assert.Equal(vc.patterns, back.patterns);
            Assert.Equal(vc.patternFlags, back.patternFlags);

            back.restoreDefaultFolders();
            back = disk.vaultConf;
            Assert.Equal(defaults.folders, back.folders);
            Assert.Contains("*.bak", back.patterns);

            back.restoreDefaultExt();
            back = disk.vaultConf;
            Assert.Equal(defaults.patterns, back.patterns);
            Assert.Equal(defaults.patternFlags, back.patternFlags);
            Assert.True(back.isActive);
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(disk.disk);
        }
    }

    [Fact]
    public void VaultScanListsTheFilesTheServiceKeeps()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        var disk = AttachVolume();
        try
        {
            var docs = Path.Combine(dir, "docs");
            Directory.CreateDirectory(docs);
            var vc = disk.vaultConf;
            vc.isActive = true;
            vc.folders.Add(docs);
            Assert.True(vc.write());
            // The service keeps a copy of each protected file before it is deleted.
            var report = Path.Combine(docs, "report.txt");
            File.WriteAllText(report, "quarterly figures");
            Assert.True(VaultServiceHost.connect().protectBeforeDelete(disk.DevicePath, report));
            File.Delete(report);

            DisksEnumerator.shared.selected = disk;
            string result = "not finished";
            using var done = new ManualResetEventSlim();
            Scanner.shared.beginScan(ScanType.stVaultScan, r => true, e => { result = e; done.Set(); });
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(string.IsNullOrEmpty(result), result);

            var found = SessionManager.shared.plainFiles();
            Assert.Equal(1, found.childrenCount);
            var file = found.childAtIndex(0);
            Assert.EndsWith(@"\docs\report.txt", file.fileName);
            Assert.Equal(17ul, file.size);
        }
        finally
        {
            SessionManager.shared.cleanScanSession();
            DisksEnumerator.shared.DetachDisk(disk.disk);
        }
    }
}
