using NortaRo;
using Xunit;

// Remote disks over SSH (issue 14), against the OpenSSH server that tests/setup/t3.sh starts on
// 127.0.0.1:2222 with the account ddtest and a loop device over /var/lib/ddtests/ssh-disk.img.
[Collection("engine")]
public class SshTests
{
    const string Host = "127.0.0.1";
    const ushort Port = 2222;
    const string User = "ddtest";
    const string Image = "/var/lib/ddtests/ssh-disk.img";

    // As NewConnectionWindow does: DisksEnumerator.connectSHH, the answer on another thread.
    static (string error, DiskInfo disk) Connect(string password)
    {
        DisksEnumerator.shared.startWatch();
        string error = null;
        DiskInfo disk = null;
        using var done = new ManualResetEventSlim();
        DisksEnumerator.shared.connectSHH(Host, Port, User, password, false, (e, d) => { error = e; disk = d; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no answer from connectSHH (is tests/setup/t3.sh run?)");
        return (error, disk);
    }

    static string Sys(string name, string file) => File.ReadAllText($"/sys/class/block/{name}/{file}").Trim();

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
                Assert.Equal(ulong.Parse(Sys(d.label, "size")) * 512, d.size);
                bool partition = File.Exists($"/sys/class/block/{d.label}/partition");
                Assert.Equal(partition, d.diskType == DiskType.DTSSHPartition);
                string sysParent = Path.GetFileName(Path.GetDirectoryName(new DirectoryInfo($"/sys/class/block/{d.label}").ResolveLinkTarget(true)!.FullName));
                Assert.Equal(partition ? sysParent : Host, d.parents[0].label);
            }

            // The loop device over the setup's image, read against the image itself; without
            // one, any listed disk against its device.
            string loop = Directory.GetDirectories("/sys/class/block", "loop*").Select(Path.GetFileName)
                .FirstOrDefault(n => File.Exists($"/sys/class/block/{n}/loop/backing_file") && Sys(n, "loop/backing_file") == Image);
            DiskInfo disk = loop != null ? remote.Single(d => d.label == loop) : remote.First(d => d.size >= 4096 && File.Exists(d.DevicePath));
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
}
