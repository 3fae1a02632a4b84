using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Claunia.PropertyList;
using CredentialManagement;
using Renci.SshNet;
using Renci.SshNet.Common;
using Tmds.MDns;

namespace NortaRo
{
    /// <summary>
    /// The connection half of SSHConnection: sessions over SSH.NET, remote commands (as root
    /// through sudo where needed), the remote disks, stored passwords and mDNS discovery.
    /// </summary>
    public partial class SSHConnection
    {
        /// <summary>
        /// Hosts announced on the network: instance name, IPv4 address, port and service type.
        /// </summary>
        internal static readonly List<Tuple<string, string, ushort, string>> sshMDNS = new List<Tuple<string, string, ushort, string>>();

        /// <summary>
        /// Open sessions; the first one is the main connection.
        /// </summary>
        private readonly List<SSHObject> sessions = new List<SSHObject>();

        private ulong _usedTag;

        private const int connectTimeoutSeconds = 15;

        static SSHConnection()
        {
            try
            {
                sshBrowser = new ServiceBrowser();
                sshBrowser.ServiceAdded += onServiceAdded;
                sshBrowser.ServiceRemoved += onServiceRemoved;
                sshBrowser.ServiceChanged += onServiceChanged;
                sshBrowser.StartBrowse(sshServiceType);

                smbBrowser = new ServiceBrowser();
                smbBrowser.ServiceAdded += onServiceAdded;
                smbBrowser.ServiceRemoved += onServiceRemoved;
                smbBrowser.ServiceChanged += onServiceChanged;
                smbBrowser.StartBrowse(smbServiceType);
            }
            catch (Exception e)
            {
                Logger.Info("[SSH] mDNS browsing is not available: {0}", e.Message);
            }
        }

        private unsafe SSHConnection()
        {
            closeQueue = new SerialQueue();
            diskLinks = new HashSet<string>();
            _type = SSHServerType.Unknown;
            // The native handle holds a weak reference to this connection (freed in free_struct).
            selfHandle = (SSHConnectionHandle*)Module1.@new(8);
            *(IntPtr*)selfHandle = GCHandle.ToIntPtr(GCHandle.Alloc(new WeakReference<SSHConnection>(this)));
        }

        /// <summary>
        /// A host announced over mDNS is remembered and offered as a disk to connect to; an SMB
        /// announcement stands for the same machine on the SSH port.
        /// </summary>
        private static void onServiceAdded(object sender, ServiceAnnouncementEventArgs e)
        {
            IPAddress address = e.Announcement.Addresses.FirstOrDefault(isAddressIP4);
            if (address == null)
            {
                return;
            }
            string ip4 = address.ToString();
            ushort port = e.Announcement.Type == sshServiceType ? e.Announcement.Port : (ushort)22;
            var service = Tuple.Create(e.Announcement.Instance, ip4, port, e.Announcement.Type);
            lock (sshMDNS)
            {
                // One machine is listed once, however many of its services announce themselves.
                if (sshMDNS.Any(s => s.Item1 == service.Item1 || s.Item2 == ip4))
                {
                    return;
                }
                sshMDNS.Add(service);
            }
            Module1.addDiskFromMDNS(service.Item1, service.Item2, service.Item3);
        }

        private ConnectionInfo connectionInfo()
        {
            string pass = _password ?? string.Empty;
            var keyboard = new KeyboardInteractiveAuthenticationMethod(_username);
            keyboard.AuthenticationPrompt += (s, e) =>
            {
                foreach (AuthenticationPrompt prompt in e.Prompts)
                {
                    prompt.Response = pass;
                }
            };
            var info = new ConnectionInfo(_host, _port == 0 || _port == 65535 ? 22 : _port, _username,
                new PasswordAuthenticationMethod(_username, pass), keyboard);
            info.Timeout = TimeSpan.FromSeconds(connectTimeoutSeconds);
            return info;
        }

        private SSHObject openSession()
        {
            var client = new SshClient(connectionInfo());
            client.KeepAliveInterval = TimeSpan.FromSeconds(30);
            client.Connect();
            return new SSHObject { client = client };
        }

        /// <summary>
        /// Opens the main session and learns the machine: its address, kind, whether commands run
        /// as root (directly, through sudo without a password, or through sudo with the password).
        /// Returns false with the reason in error when the host cannot be reached or refuses the
        /// login.
        /// </summary>
        public bool connect(ref string error)
        {
            SSHObject main;
            try
            {
                main = openSession();
            }
            catch (SshAuthenticationException e)
            {
                error = e.Message;
                return false;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }

            lock (this)
            {
                foreach (SSHObject old in sessions)
                {
                    old.close();
                }
                sessions.Clear();
                sessions.Add(main);
            }

            try
            {
                IPAddress[] addresses = Dns.GetHostAddresses(_host);
                IPAddress ip4 = addresses.FirstOrDefault(isAddressIP4) ?? addresses.FirstOrDefault();
                _ip = ip4 != null ? ip4.ToString() : _host;
            }
            catch (Exception)
            {
                _ip = _host;
            }

            readTimeout = false;
            noSudo = false;
            noRootPass = false;
            if (_username != "root")
            {
                string err = null;
                // sudo -n fails when a password is needed; then the password is tried on stdin.
                if (execRaw("sudo -n true && echo ok", null, ref err) is byte[] r1 && Encoding.UTF8.GetString(r1).Trim() == "ok")
                {
                    noRootPass = true;
                }
                else
                {
                    err = null;
                    byte[] r2 = execRaw("sudo -S -p '' sh -c 'echo ok'", (_password ?? "") + "\n", ref err);
                    noSudo = r2 == null || Encoding.UTF8.GetString(r2).Trim() != "ok";
                }
            }

            string uname = exec("uname -s");
            if (uname == "Darwin")
            {
                _type = SSHServerType.MacOS;
            }
            else if (exec("test -f /etc/synoinfo.conf && echo yes") == "yes")
            {
                _type = SSHServerType.Synology;
            }
            else if (exec("test -f /etc/config/qpkg.conf && echo yes") == "yes")
            {
                _type = SSHServerType.QNAP;
            }
            else if (uname == "Linux")
            {
                _type = SSHServerType.Linux;
            }
            else
            {
                _type = SSHServerType.Unknown;
            }
            _hasSFTP = !string.IsNullOrEmpty(exec("command -v sftp-server || ls /usr/lib/openssh/sftp-server /usr/libexec/sftp-server 2>/dev/null"));

            var info = new List<SSHReadableInfo>();
            string hostName = exec("hostname");
            if (!string.IsNullOrEmpty(hostName)) info.Add(new SSHReadableInfo("Host", hostName));
            info.Add(new SSHReadableInfo("Address", _ip + ":" + (_port == 0 ? 22 : _port)));
            string system = exec("uname -sr");
            if (!string.IsNullOrEmpty(system)) info.Add(new SSHReadableInfo("System", system));
            info.Add(new SSHReadableInfo("User", _username));
            _readableInfo = info.ToArray();

            Logger.Info("[SSH] Connected to {0} ({1}), root access: {2}.", _host, _type, _username == "root" || noRootPass || !noSudo);
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// A free session, marked used; a new one is opened when all are busy.
        /// </summary>
        private SSHObject makeSession()
        {
            lock (this)
            {
                foreach (SSHObject s in sessions)
                {
                    if (!s.used && s.client != null && s.client.IsConnected)
                    {
                        s.used = true;
                        s.usedTag = ++_usedTag;
                        return s;
                    }
                }
                if (sessions.Count == 0)
                {
                    return null;
                }
            }
            SSHObject session = openSession();
            lock (this)
            {
                session.used = true;
                session.usedTag = ++_usedTag;
                sessions.Add(session);
            }
            return session;
        }

        /// <summary>
        /// Runs a command on a session and returns its standard output, or null with error set
        /// when the command could not run or failed with no output.
        /// </summary>
        private byte[] execRaw(string cmd, string input, ref string error)
        {
            SSHObject session = null;
            try
            {
                session = makeSession();
                if (session == null)
                {
                    error = "Not connected.";
                    return null;
                }
                using (SshCommand command = session.client.CreateCommand(cmd))
                {
                    Task run = command.ExecuteAsync();
                    if (input != null)
                    {
                        using (Stream stdin = command.CreateInputStream())
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(input);
                            stdin.Write(bytes, 0, bytes.Length);
                        }
                    }
                    var output = new MemoryStream();
                    command.OutputStream.CopyTo(output);
                    run.Wait();
                    byte[] data = output.ToArray();
                    if (command.ExitStatus != 0 && data.Length == 0)
                    {
                        error = command.Error;
                        if (string.IsNullOrEmpty(error))
                        {
                            error = string.Format("'{0}' exited with {1}.", cmd, command.ExitStatus);
                        }
                        return null;
                    }
                    return data;
                }
            }
            catch (AggregateException e)
            {
                error = e.InnerException != null ? e.InnerException.Message : e.Message;
                readTimeout |= e.InnerException is SshOperationTimeoutException;
                return null;
            }
            catch (Exception e)
            {
                error = e.Message;
                readTimeout |= e is SshOperationTimeoutException;
                return null;
            }
            finally
            {
                unmakeSession(session);
            }
        }

        private static string quote(string s)
        {
            return "'" + s.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Runs a command, as root when root is set: directly for the root user, else through sudo
        /// (with the password on stdin unless sudo needs none). Returns the standard output.
        /// </summary>
        internal byte[] exec(string cmd, bool root, ref string error)
        {
            if (!root || _username == "root" || noSudo)
            {
                return execRaw(cmd, null, ref error);
            }
            if (noRootPass)
            {
                return execRaw("sudo -n sh -c " + quote(cmd), null, ref error);
            }
            return execRaw("sudo -S -p '' sh -c " + quote(cmd), (_password ?? "") + "\n", ref error);
        }

        /// <summary>
        /// The standard output as text without the trailing line break; empty when the command
        /// failed.
        /// </summary>
        internal string exec(string cmd, bool root)
        {
            string error = null;
            byte[] data = exec(cmd, root, ref error);
            if (data == null)
            {
                return string.Empty;
            }
            return Encoding.UTF8.GetString(data).Trim();
        }

        /// <summary>
        /// Runs a diskutil command that prints a plist; null when it fails or prints none.
        /// </summary>
        private NSDictionary diskUtilInfo(string cmd)
        {
            string error = null;
            byte[] data = exec(cmd, false, ref error);
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                return PropertyListParser.Parse(data) as NSDictionary;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal void ping(SSHObject session)
        {
            if (session == null || session.client == null)
            {
                return;
            }
            try
            {
                session.client.SendKeepAlive();
            }
            catch (Exception)
            {
                disconnectTaskAction();
            }
        }

        /// <summary>
        /// Closes every session and shows the machine's disks as disconnected.
        /// </summary>
        internal void disconnectTaskAction()
        {
            close();
            DiskInfo disk = DisksEnumerator.shared.sshDisk(url());
            if (disk != null)
            {
                foreach (DiskInfo child in disk.children)
                {
                    DisksEnumerator.shared._DetachDisk(child);
                }
                disk.diskType = DiskType.DTSSHDisconnected;
            }
            GC.KeepAlive(this);
        }

        private Uri credentialTarget()
        {
            return url(_host, null, _port);
        }

        /// <summary>
        /// Reads the stored password of this user and host into password; false when none is
        /// stored.
        /// </summary>
        internal bool loadPassword()
        {
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_host))
            {
                return false;
            }
            string pass = savedPass(credentialTarget(), _username);
            if (pass == null)
            {
                return false;
            }
            _password = pass;
            return true;
        }

        internal bool hasStoredPassword()
        {
            return !string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_host)
                && savedPass(credentialTarget(), _username) != null;
        }

        internal void savePassword()
        {
            if (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_host))
            {
                return;
            }
            try
            {
                var credential = new Credential(_username, _password ?? string.Empty, credentialTarget().ToString(), CredentialType.Generic);
                credential.Save();
            }
            catch (Exception e)
            {
                Logger.Info("[SSH] Could not store the password for {0}: {1}", _host, e.Message);
            }
        }

        /// <summary>
        /// Lists the remote block devices (disks, their partitions, md and DRBD devices) with their
        /// sizes, and adds them under one disk that stands for the machine. Returns that disk.
        /// </summary>
        internal DiskInfo makeDisks()
        {
            Uri uri = url();
            // A placeholder or an earlier listing of this host is replaced by a fresh one.
            DiskInfo old = DisksEnumerator.shared.sshDisk(uri);
            if (old != null)
            {
                DisksEnumerator.shared._DetachDisk(old);
            }
            DiskInfo machine = new DiskInfo();
            // The host's entry found by mDNS (the same address and port) is replaced too; the
            // host keeps its announcement, so that a later one does not list it again.
            foreach (DiskInfo found in DisksEnumerator.shared.disks())
            {
                if (found.diskType == DiskType.dtSSHNew && (found.extraInfo[DiskInfo.ExtraSSHIPKey] as string == _host || found.extraInfo[DiskInfo.ExtraSSHIPKey] as string == _ip)
                    && (ushort)found.extraInfo[DiskInfo.ExtraSSHPortKey] == (_port == 0 ? 22 : _port))
                {
                    machine.extraInfo[DiskInfo.ExtraSSHMDNSKey] = found.extraInfo[DiskInfo.ExtraSSHMDNSKey];
                    DisksEnumerator.shared._DetachDisk(found);
                }
            }
            machine.diskType = DiskType.DTSSH;
            machine.label = _host;
            machine.bus = "SSH";
            machine.diskUID = WinActivator.Md5(uri.ToString());
            machine.extraInfo["ExtraSSHURL"] = uri.ToString();
            machine.extraInfo["ExtraSSHIP"] = _ip ?? _host;
            machine.extraInfo["ExtraSSHPort"] = _port == 0 ? (ushort)22 : _port;
            machine.extraInfo["ExtraSSHConnection"] = this;
            machine.extraInfo["ExtraSSHReadableInfo"] = (_readableInfo ?? new SSHReadableInfo[0])
                .Select(i => new Dictionary<string, string> { { "title", i.title }, { "value", i.value } }).ToArray();

            if (_type == SSHServerType.MacOS)
            {
                makeMacDisks(machine);
            }
            else
            {
                makeLinuxDisks(machine);
            }
            // Each remote disk is read as a TSK image, as local disks are; a device without
            // partitions of its own (a partition, or a disk that holds a file system directly)
            // opens its file system through it, as a local volume does.
            foreach (DiskInfo d in machine.allChildren)
            {
                if (openImage(d) && d.children.Length == 0)
                {
                    openFileSystem(d);
                }
            }
            // The host is added with its whole tree, so its disks are announced with it.
            DisksEnumerator.shared._addDisk(machine);
            GC.KeepAlive(this);
            return machine;
        }

        private static unsafe void openFileSystem(DiskInfo d)
        {
            TSK_FS_INFO* tfs = Module1.smartOpenImg(d.imgInfo, 0);
            if (tfs == null)
            {
                return;
            }
            d.fs = new AbstractFileSystem(tfs);
            d.fs.blockSize = d.sectorSize;
            d._readVolume();
        }

        private void makeLinuxDisks(DiskInfo machine)
        {
            // /sys/class/block lists every block device; a partition has a "partition" file.
            string list = exec("for d in /sys/class/block/*; do n=${d##*/}; p=0; [ -f $d/partition ] && p=1; pk=''; [ $p = 1 ] && pk=$(basename $(dirname $(readlink -f $d))); echo \"$n $p $pk $(cat $d/size) $(cat $d/queue/logical_block_size 2>/dev/null || echo 512) $(cat $d/ro)\"; done", false);
            var byName = new Dictionary<string, DiskInfo>();
            var parents = new Dictionary<string, string>();
            DrbdDevices drbd = drdbinfo();
            foreach (string line in list.Split('\n'))
            {
                string[] f = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 5) continue;
                string name = f[0];
                bool isPart = f[1] == "1";
                int k = isPart ? 3 : 2;
                string parent = isPart ? f[2] : null;
                if (f.Length < k + 2) continue;
                long sectors;
                if (!long.TryParse(f[k], out sectors) || sectors == 0) continue;
                // Loop devices with nothing behind them, ram disks and optical drives are left out.
                if (name.StartsWith("ram") || name.StartsWith("sr") || name.StartsWith("zram")) continue;
                string devPath = "/dev/" + name;
                if (!isSafeShellArgument(devPath)) continue;
                long size = devSize(devPath);
                if (size == 0) size = sectors * 512;
                uint bsize = 512;
                uint.TryParse(f[k + 1], out bsize);
                if (bsize == 0) bsize = 512;

                DiskInfo d = new DiskInfo();
                if (isPart)
                {
                    d.diskType = DiskType.DTSSHPartition;
                }
                else if (name.StartsWith("md") || name.StartsWith("drbd") || name.StartsWith("dm-"))
                {
                    d.diskType = DiskType.DTSSHRAID;
                }
                else
                {
                    d.diskType = DiskType.DTSSHDisk;
                }
                d.label = name;
                d.DevicePath = devPath;
                d.bus = "SSH";
                d.sectorSize = (int)bsize;
                d.size = (ulong)size;
                d.diskUID = uidFrom(devPath, size);
                d.isDiskReadonly = f.Length > k + 2 && f[k + 2] == "1";
                setReadInfo(d, devPath, bsize);
                byName[name] = d;
                if (parent != null) parents[name] = parent;
            }

            foreach (KeyValuePair<string, DiskInfo> pair in byName)
            {
                string parentName;
                DiskInfo parentDisk;
                if (parents.TryGetValue(pair.Key, out parentName) && byName.TryGetValue(parentName, out parentDisk))
                {
                    attachDisk(pair.Value, parentDisk);
                }
                else
                {
                    attachDisk(pair.Value, machine);
                }
            }

            // A DRBD device also names the disks it is built on.
            if (drbd != null)
            {
                foreach (KeyValuePair<string, List<string>> pair in drbd)
                {
                    DiskInfo dev;
                    if (byName.TryGetValue(Module1.lastPathComponent(pair.Key), out dev))
                    {
                        dev.extraInfo["ExtraSSHDrbdDisks"] = pair.Value.ToArray();
                        foreach (string disk in pair.Value)
                        {
                            diskLinks.Add(disk);
                        }
                    }
                }
            }
        }

        private void makeMacDisks(DiskInfo machine)
        {
            NSDictionary list = macDiskList();
            NSObject all;
            if (list == null || !list.TryGetValue("AllDisksAndPartitions", out all) || !(all is NSArray))
            {
                return;
            }
            foreach (NSObject o in (NSArray)all)
            {
                var disk = o as NSDictionary;
                if (disk == null) continue;
                DiskInfo d = macDisk(disk, DiskType.DTSSHDisk);
                if (d == null) continue;
                attachDisk(d, machine);
                NSObject parts;
                if (disk.TryGetValue("Partitions", out parts) && parts is NSArray)
                {
                    foreach (NSObject p in (NSArray)parts)
                    {
                        var part = p as NSDictionary;
                        if (part == null) continue;
                        DiskInfo pd = macDisk(part, DiskType.DTSSHPartition);
                        if (pd != null) attachDisk(pd, d);
                    }
                }
            }
        }

        private DiskInfo macDisk(NSDictionary entry, DiskType type)
        {
            NSObject id, size;
            if (!entry.TryGetValue("DeviceIdentifier", out id) || !entry.TryGetValue("Size", out size))
            {
                return null;
            }
            string devPath = "/dev/r" + id.ToString();
            long bytes = ((NSNumber)size).ToLong();
            uint bsize = 512;
            NSDictionary info = macDiskInfo(id.ToString());
            NSObject bs;
            if (info != null && info.TryGetValue("DeviceBlockSize", out bs))
            {
                bsize = (uint)((NSNumber)bs).ToLong();
            }
            DiskInfo d = new DiskInfo();
            d.diskType = type;
            NSObject name;
            d.label = entry.TryGetValue("VolumeName", out name) ? name.ToString() : id.ToString();
            d.DevicePath = devPath;
            d.bus = "SSH";
            d.sectorSize = (int)bsize;
            d.size = (ulong)bytes;
            d.diskUID = uidFrom(devPath, bytes);
            setReadInfo(d, devPath, bsize);
            return d;
        }

        private void setReadInfo(DiskInfo d, string devPath, uint bsize)
        {
            d.extraInfo["ExtraSSHConnection"] = this;
            d.extraInfo["ExtraSSHDevicePath"] = devPath;
            d.extraInfo["ExtraSSHBlockSize"] = bsize;
            d.extraInfo["ExtraSSHIP"] = _ip ?? _host;
            d.extraInfo["ExtraSSHPort"] = _port == 0 ? (ushort)22 : _port;
            d.extraInfo["ExtraSSHReadableInfo"] = (_readableInfo ?? new SSHReadableInfo[0])
                .Select(i => new Dictionary<string, string> { { "title", i.title }, { "value", i.value } }).ToArray();
        }

        private static void attachDisk(DiskInfo d, DiskInfo parent)
        {
            parent.addChild(d);
            d.addParent(parent);
        }

        /// <summary>
        /// Reads len bytes at offset of a remote disk made by makeDisks, through the remote dd;
        /// null with error set when the read fails.
        /// </summary>
        public byte[] readDisk(DiskInfo disk, ulong offset, ulong len, ref string error)
        {
            object path, bsize;
            if (!disk.extraInfo.TryGetValue("ExtraSSHDevicePath", out path) || !disk.extraInfo.TryGetValue("ExtraSSHBlockSize", out bsize))
            {
                error = "Not a remote disk.";
                return null;
            }
            // The remote dd reads whole blocks: the blocks that hold the range are read, and the
            // range is cut out of them.
            ulong bs = (uint)bsize;
            ulong start = offset / bs * bs;
            byte[] data = readFromDevice((string)path, true, start, (offset + len - start + bs - 1) / bs * bs, (uint)bsize, ref error);
            if (data == null || start == offset && (ulong)data.Length <= len)
            {
                return data;
            }
            int skip = (int)(offset - start);
            var range = new byte[Math.Max(0, Math.Min((int)len, data.Length - skip))];
            Array.Copy(data, skip, range, 0, range.Length);
            return range;
        }
    }
}
