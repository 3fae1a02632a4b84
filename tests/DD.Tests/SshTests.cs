using NortaRo;
using Xunit;

// Remote disks over SSH, against the OpenSSH server that tests/setup/ssh-server.sh starts on
// 127.0.0.1:2222 with the account ddtest and a loop device over /var/lib/ddtests/ssh-fat.img, a
// FAT16 file system holding REMOTE.BIN.
[Collection("DisksEnumerator.selected")]
public class SshTests : IDisposable
{
    const string Host = "127.0.0.1";
    const ushort Port = 2222;
    const string User = "ddtest";
    const string Image = "/var/lib/ddtests/ssh-fat.img";
    readonly string output = Path.Combine(Path.GetTempPath(), "ssh-out-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(output)) Directory.Delete(output, true);
    }

    // As NewConnectionWindow does: DisksEnumerator.connectSSH, the answer on another thread.
    static (string error, DiskInfo disk) Connect(string password)
    {
        DisksEnumerator.shared.startWatch();
        string error = null;
        DiskInfo disk = null;
        using var done = new ManualResetEventSlim();
        DisksEnumerator.shared.connectSSH(Host, Port, User, password, false, (e, d) => { error = e; disk = d; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no answer from connectSSH (is tests/setup/ssh-server.sh run?)");
        return (error, disk);
    }

    static string Sys(string name, string file) => File.ReadAllText($"/sys/class/block/{name}/{file}").Trim();

    static string Name(DiskInfo d) => Path.GetFileName(d.DevicePath);

    // The loop device over the setup's image, as the server lists it.
    static DiskInfo RemoteLoop(DiskInfo machine)
    {
        string loop = Directory.GetDirectories("/sys/class/block", "loop*").Select(Path.GetFileName)
            .FirstOrDefault(n => File.Exists($"/sys/class/block/{n}/loop/backing_file") && Sys(n, "loop/backing_file") == Image);
        return loop == null ? null : machine.allChildren.Single(d => Name(d) == loop);
    }

    [Fact]
    public void ConnectListsDisksAndReadsThroughRemoteDd()
    {
        var (error, machine) = Connect("ddtest-pw");
        Assert.Null(error);
        try
        {
            Assert.Equal(DiskType.DTSSH, machine.diskType);
            Assert.Same(machine, DisksEnumerator.shared.disks().FirstOrDefault(d => d.diskUID == machine.diskUID));
            DiskInfo[] remote = machine.allChildren;
            Assert.NotEmpty(remote);
            foreach (DiskInfo d in remote)
            {
                // Sizes from blockdev (run through sudo), partitions under their disks.
                Assert.Equal(ulong.Parse(Sys(Name(d), "size")) * 512, d.size);
                bool partition = File.Exists($"/sys/class/block/{Name(d)}/partition");
                Assert.Equal(partition, d.diskType == DiskType.DTSSHPartition);
                string sysParent = Path.GetFileName(Path.GetDirectoryName(new DirectoryInfo($"/sys/class/block/{Name(d)}").ResolveLinkTarget(true)!.FullName));
                Assert.Equal(partition ? sysParent : Host, partition ? Name(d.parents[0]) : d.parents[0].label);
            }

            // The loop device read against the image itself; without one, any listed disk
            // against its device.
            DiskInfo loop = RemoteLoop(machine);
            DiskInfo disk = loop ?? remote.First(d => d.size >= 4096 && File.Exists(d.DevicePath));
            string direct = loop != null ? Image : disk.DevicePath;

            // As the hex viewer reads a disk (DDIOStream), from a place off the block grid.
            long at = disk.size >= (2 << 20) ? (1 << 20) - 1000 : 100;
            int len = (int)Math.Min(5000, (long)disk.size - at);
            var remoteBytes = new byte[len];
            using (var stream = new DDIOStream(disk))
            {
                stream.Position = at;
                int got = 0;
                while (got < len)
                {
                    int n = stream.Read(remoteBytes, got, len - got);
                    Assert.True(n > 0);
                    got += n;
                }
            }
            var localBytes = new byte[len];
            using (var f = File.OpenRead(direct))
            {
                f.Position = at;
                f.ReadExactly(localBytes);
            }
            Assert.Equal(localBytes, remoteBytes);

            // Connected without saving the password: Refresh (the screen's refreshDisks) cannot
            // reconnect, and says so.
            string refreshError = null;
            using var refreshed = new ManualResetEventSlim();
            DisksEnumerator.shared.refreshDisks(machine, (e, d) => { refreshError = e; refreshed.Set(); });
            Assert.True(refreshed.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal("Wrong connection parameters.", refreshError);
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(machine);
        }
    }

    [Fact]
    public void WrongPasswordIsRefused()
    {
        var (error, disk) = Connect("not-the-password");
        Assert.Null(disk);
        Assert.Contains("Permission denied", error);
        Assert.Null(DisksEnumerator.shared.disks().FirstOrDefault(d => d.diskType == DiskType.DTSSH && d.label == Host));
    }

    [Fact]
    public void RemoteVolumeIsScannedAndItsFileRecovered()
    {
        var (error, machine) = Connect("ddtest-pw");
        Assert.Null(error);
        try
        {
            // Its file system read through the TSK image over the remote dd.
            DiskInfo disk = RemoteLoop(machine);
            Assert.True(disk != null, "no loop device over " + Image);
            Assert.Equal(FSType.FAT16, disk.fsType);
            Assert.Equal("REMOTEVOL", disk.label);

            DisksEnumerator.shared.selected = disk;
            string result = "no answer";
            using (var done = new ManualResetEventSlim())
            {
                Scanner.shared.beginScan(ScanType.QuickScan, null, e => { result = e; done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            }
            Assert.Null(result);
            AbstractFolder plain = SessionManager.shared.plainFiles();
            AbstractFSObject file = Enumerable.Range(0, (int)plain.childrenCount).Select(i => plain.childAtIndex(i)).Single(f => f.name == "REMOTE.BIN");

            SessionManager.shared.SetMark(new[] { file }, true);
            result = "no answer";
            using (var done = new ManualResetEventSlim())
            {
                SessionManager.shared.recoverFiles(output, null, e => { result = e; done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            }
            Assert.Null(result);
            string recovered = Directory.GetFiles(output, "REMOTE.BIN", SearchOption.AllDirectories).Single();
            Assert.Equal(File.ReadAllBytes("/var/lib/ddtests/REMOTE.BIN"), File.ReadAllBytes(recovered));
        }
        finally
        {
            DisksEnumerator.shared.DetachDisk(machine);
        }
    }
}
