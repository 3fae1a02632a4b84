/*
 * Models one SSH host identity (host, port, user, password) and a list of command sessions, whose
 * first entry is treated as the main session. Static mDNS handlers keep a shared service list and
 * detach disks when a service vanishes, unless the host still accepts a TCP connection. Shell
 * helpers read device sizes, block sizes, DRBD mappings, diskutil plists and raw bytes through dd,
 * each refusing arguments that fail the character whitelist. Released extra sessions are closed
 * after a delay through a serial queue, and passwords are kept in the credential store under the
 * connection URL. SSHConnectObject drives a connect attempt and then reports back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Xml.XPath;

using CredentialManagement;
using Tmds.MDns;
using Claunia.PropertyList;

namespace NortaRo
{
    public partial class SSHConnection : IDisposable
    {
        /// <summary>
        /// mDNS service type names for SSH and SMB hosts.
        /// </summary>
        private const string sshServiceType = "_ssh._tcp";
        private const string smbServiceType = "_smb._tcp";

        /// <summary>
        /// Static, so every connection shares these two browsers.
        /// </summary>
        private static ServiceBrowser sshBrowser;
        private static ServiceBrowser smbBrowser;

        private ushort _port;
        private string _host;
        private string _ip;
        private string _username;
        private string _password;
        private SSHServerType _type;
        private bool _hasSFTP;
        private bool noRootPass;
        private bool noSudo;
        private bool readTimeout;
        private HashSet<string> diskLinks;
        /// <summary>
        /// Runs delayed session closes one after another; it is disposed only on explicit Dispose.
        /// </summary>
        private readonly SerialQueue closeQueue;
        private SSHReadableInfo[] _readableInfo;

        internal ulong sftReadSize;
        /// <summary>
        /// Native handle released and deleted in free_struct.
        /// </summary>
        internal unsafe SSHConnectionHandle* selfHandle;
        internal bool speedTested;
        /// <summary>
        /// Cleared under a lock on the connection by SSHConnectObject after its callback runs.
        /// </summary>
        internal bool isSSHBusy;

        public SSHReadableInfo[] readableInfo
        {
            get { return _readableInfo; }
        }

        public ushort port
        {
            get { return _port; }
            private set { _port = value; }
        }

        public string host
        {
            get { return _host; }
            private set { _host = value; }
        }

        public string ip
        {
            get { return _ip; }
            private set { _ip = value; }
        }

        public string username
        {
            get { return _username; }
            private set { _username = value; }
        }

        public string password
        {
            get { return _password; }
            private set { _password = value; }
        }

        public SSHServerType type
        {
            get { return _type; }
            private set { _type = value; }
        }

        public bool hasSFTP
        {
            get { return _hasSFTP; }
            internal set { _hasSFTP = value; }
        }

        /// <summary>
        /// A changed announcement runs the removal path first, then the add path.
        /// </summary>
        private static void onServiceChanged(object sender, ServiceAnnouncementEventArgs e)
        {
            onServiceRemoved(sender, e);
            onServiceAdded(sender, e);
        }

        /// <summary>
        /// Before detaching the disk for a vanished service, probes its stored ExtraSSHIP and
        /// ExtraSSHPort with a 500 ms TCP connect. A successful probe returns early and so also
        /// leaves the sshMDNS list untouched. A failed probe or any exception falls through to the
        /// detach. The TcpClient is closed in the finally on every path.
        /// </summary>
        private static void onServiceRemoved(object sender, ServiceAnnouncementEventArgs e)
        {
            string instance = e.Announcement.Instance;
            DiskInfo disk = DisksEnumerator.shared.diskWithMDNS(instance);
            if (disk != null)
            {
                TcpClient client = null;
                try
                {
                    try
                    {
                        object ipObj = null;
                        disk.extraInfo.TryGetValue("ExtraSSHIP", out ipObj);
                        string sshIP = ipObj as string;

                        ushort sshPort = 0;
                        if (disk.extraInfo.ContainsKey("ExtraSSHPort"))
                        {
                            // The unboxing cast requires a boxed ushort; any other stored type
                            // throws, the empty catch swallows it, and the disk is detached.
                            sshPort = (ushort)disk.extraInfo["ExtraSSHPort"];
                        }

                        if (sshIP != null && sshPort > 0)
                        {
                            client = new TcpClient();
                            Task connectTask = client.ConnectAsync(sshIP, sshPort);
                            if (connectTask != null && connectTask.Wait(500) && client.Connected)
                            {
                                // the host still answers, keep its disk
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    if (client != null)
                    {
                        client.Close();
                    }
                }

                DisksEnumerator.shared._DetachDisk(disk);
            }

            lock (sshMDNS)
            {
                string ip4 = null;
                try
                {
                    // First throws when no IPv4 address is announced; ip4 then stays null, and an
                    // entry matches by address only if its own address is null.
                    ip4 = e.Announcement.Addresses.First(isAddressIP4).ToString();
                }
                catch (Exception)
                {
                }

                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                for (int i = sshMDNS.Count - 1; i >= 0; i--)
                {
                    Tuple<string, string, ushort, string> service = sshMDNS[i];
                    // An entry is removed if its instance name or address matches and its service
                    // type matches.
                    if ((service.Item1 == e.Announcement.Instance || service.Item2 == ip4)
                        && service.Item4 == e.Announcement.Type)
                    {
                        sshMDNS.RemoveAt(i);
                    }
                }
            }
        }

        private static bool isAddressIP4(IPAddress addr)
        {
            return addr != null && addr.AddressFamily == AddressFamily.InterNetwork;
        }

        private static bool isSafeShellArgument(string value)
        {
            // Accepts only non-empty strings of letters, digits and / _ . : + @ , = -, so callers
            // refuse values with spaces, quotes or other shell characters before building a
            // command.
            return value != null && Regex.IsMatch(value, "^[A-Za-z0-9/_.:+@,=\\-]+$");
        }

        public Uri url()
        {
            Uri result = url(_host, _username, _port);
            GC.KeepAlive(this);
            return result;
        }

        private static Uri url(string host, string username, ushort port)
        {
            if (string.IsNullOrEmpty(host))
            {
                return null;
            }

            if (!string.IsNullOrEmpty(username))
            {
                switch (port)
                {
                    case 22:
                    case 0:
                    case 65535:
                        return new Uri("ssh://" + username + "@" + host);
                }
                return new Uri("ssh://" + username + "@" + host + ":" + port);
            }

            switch (port)
            {
                case 22:
                case 0:
                case 65535:
                    return new Uri("ssh://" + host);
            }
            return new Uri("ssh://" + host + ":" + port);
        }

        private string exec(string cmd)
        {
            // Passes false for the flag that readFromDevice passes as root.
            return exec(cmd, false);
        }

        /// <summary>
        /// Tries blockdev --getsize64 first, then the sysfs size file, which counts 512-byte
        /// sectors; for example 1953525168 sectors give 1000204886016 bytes. Returns 0 if the path
        /// is rejected or both outputs fail to parse.
        /// </summary>
        private long devSize(string devPath)
        {
            if (!isSafeShellArgument(devPath))
            {
                return 0;
            }

            string output = exec("blockdev --getsize64 " + devPath, true);
            long size = 0;
            try
            {
                size = long.Parse(output);
            }
            catch (Exception)
            {
            }

            if (size == 0)
            {
                // The sysfs entry is looked up by the device's last path component.
                string devName = Module1.lastPathComponent(devPath);
                output = exec(string.Format("cat /sys/class/block/{0}/size", devName), true);
                try
                {
                    size = long.Parse(output) * 512;
                }
                catch (Exception)
                {
                }
            }

            GC.KeepAlive(this);
            return size;
        }

        /// <summary>
        /// Falls back to 512 when the path is rejected, the output does not parse, or it reports
        /// zero.
        /// </summary>
        private long devBlockSize(string devPath)
        {
            if (!isSafeShellArgument(devPath))
            {
                return 512;
            }

            string output = exec("blockdev --getbsz " + devPath, true);
            long blockSize = 0;
            try
            {
                blockSize = long.Parse(output);
            }
            catch (Exception)
            {
            }

            if (blockSize == 0)
            {
                blockSize = 512;
            }

            GC.KeepAlive(this);
            return blockSize;
        }

        /// <summary>
        /// Maps each DRBD device to its backing disks by walking the drbdadm XML in document order.
        /// A device element with an absolute path becomes current, and the next absolute disk
        /// element is attached to it. The current device is then cleared, so each device pairs with
        /// the first disk that follows it. Returns null on empty output or if parsing throws.
        /// </summary>
        private DrbdDevices drdbinfo()
        {
            string xml = exec("drbdadm dump-xml all", true);
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    string device = null;
                    DrbdDevices info = new DrbdDevices();

                    foreach (XElement element in XDocument.Parse(xml).Root.Descendants())
                    {
                        if (element.Name == "device" && element.Value.StartsWith("/"))
                        {
                            device = element.Value;
                        }

                        if (element.Name == "disk" && element.Value.StartsWith("/") && !string.IsNullOrEmpty(device))
                        {
                            List<string> disks = info[device];
                            if (disks == null)
                            {
                                disks = new List<string>();
                            }
                            if (!disks.Contains(element.Value))
                            {
                                disks.Add(element.Value);
                            }
                            ((Dictionary<string, List<string>>)info)[device] = disks;
                            device = null;
                        }
                    }

                    GC.KeepAlive(this);
                    return info;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// These three helpers differ only in the diskutil command passed to diskUtilInfo.
        /// </summary>
        private NSDictionary macRaidInfo()
        {
            return diskUtilInfo("diskutil ar list -plist");
        }

        private NSDictionary macAPInfo()
        {
            return diskUtilInfo("diskutil ap list -plist");
        }

        private NSDictionary macDiskList()
        {
            return diskUtilInfo("diskutil list -plist");
        }

        private NSDictionary macDiskInfo(string bsdname)
        {
            // The name is appended to the command, so it must pass the whitelist.
            if (!isSafeShellArgument(bsdname))
            {
                return null;
            }

            NSDictionary info = diskUtilInfo("diskutil info -plist " + bsdname);
            GC.KeepAlive(this);
            return info;
        }

        /// <summary>
        /// A null argument means no password is required; otherwise disks are made only once
        /// loadPassword has produced a non-empty password.
        /// </summary>
        internal void reconnectTaskAction(object needPass)
        {
            loadPassword();
            if (needPass == null || !string.IsNullOrEmpty(_password))
            {
                makeDisks();
            }
        }

        /// <summary>
        /// Marks the session free and schedules its close 3000 ms later, passing along the tag seen
        /// now; if usedTag differs by then, the close is skipped.
        /// </summary>
        internal void unmakeSession(SSHObject m)
        {
            if (m != null)
            {
                ulong tag = m.usedTag;
                lock (this)
                {
                    m.used = false;
                }

                SSHCloseObject closeObj = new SSHCloseObject();
                closeObj.obj = m;
                closeObj.tag = tag;
                Task.Delay(3000).ContinueWith(closeConnectionDelayedTaskAction, closeObj);

                GC.KeepAlive(this);
            }
        }

        internal void closeConnectionTaskAction(object @object)
        {
            SSHCloseObject closeObj = @object as SSHCloseObject;
            if (closeObj != null)
            {
                SSHObject session = closeObj.obj;
                ulong tag = closeObj.tag;
                lock (this)
                {
                    // The main session, sessions[0], is never closed by this delayed path.
                    bool isMainSession = sessions.Count >= 1 && sessions[0] == session;
                    if (!session.used && tag == session.usedTag && !isMainSession)
                    {
                        session.close();
                        sessions.Remove(session);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        internal void closeConnectionDelayedTaskAction(Task task, object @object)
        {
            closeQueue.Enqueue(new Action<object>(closeConnectionTaskAction), @object, true);
            GC.KeepAlive(this);
        }

        internal byte[] readFromDevice(string path, bool root, ulong offset, ulong len, uint bsize, ref string error)
        {
            if (!isSafeShellArgument(path))
            {
                return null;
            }

            // Integer division rounds down; for example offset 1536, len 4096 and bsize 512 give
            // skip 3 and count 8. A zero bsize throws DivideByZeroException.
            ulong skip = offset / bsize;
            ulong count = len / bsize;

            string cmd = string.Format("dd if={0} skip={1} count={2} bs={3}", path, skip, count, bsize);
            // dd's default block size is 512, so bs is omitted in that case.
            if (bsize == 512)
            {
                cmd = string.Format("dd if={0} skip={1} count={2}", path, skip, count);
            }

            byte[] data = exec(cmd, root, ref error);
            // Output longer than len is cut back to len bytes.
            if (data != null && (ulong)data.Length > len)
            {
                Array.Resize(ref data, (int)len);
            }

            GC.KeepAlive(this);
            return data;
        }

        /// <summary>
        /// Acts only when a main session exists, resolving the native handle to its weak reference
        /// and calling disconnectTaskAction if the target is still alive; the lock is released
        /// before that call.
        /// </summary>
        internal unsafe void _disconnect()
        {
            SSHObject session;
            lock (this)
            {
                session = sessions.Count > 0 ? sessions[0] : null;
            }

            if (session != null)
            {
                SSHConnectionHandle* handle = selfHandle;
                if (handle != null)
                {
                    WeakReference<SSHConnection> reference = Module1.connectionReference(handle);
                    SSHConnection target = null;
                    reference.TryGetTarget(out target);
                    if (target != null)
                    {
                        target.disconnectTaskAction();
                    }
                }
            }

            GC.KeepAlive(this);
        }

        public void ping()
        {
            SSHObject session;
            lock (this)
            {
                session = sessions.Count > 0 ? sessions[0] : null;
            }
            // Passes null when there is no session.
            ping(session);
        }

        /// <summary>
        /// Closes every session, the main one included, so isConnected reports false afterwards.
        /// </summary>
        internal void close()
        {
            lock (this)
            {
                foreach (SSHObject session in sessions)
                {
                    session.close();
                }
                sessions.Clear();
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Replays each cached service into the disk list while holding the list lock.
        /// </summary>
        internal static void addMissed()
        {
            lock (sshMDNS)
            {
                for (int i = 0; i < sshMDNS.Count; i++)
                {
                    Tuple<string, string, ushort, string> service = sshMDNS[i];
                    Module1.addDiskFromMDNS(service.Item1, service.Item2, service.Item3);
                }
            }
        }

        internal string uidFrom(string dev, long size)
        {
            // The same URL, device and size always give the same id; url() returns null for an
            // empty host, so a host is required here.
            string uid = WinActivator.Md5(this.url().ToString() + dev + size.ToString());
            GC.KeepAlive(this);
            return uid;
        }

        internal static void _connectComplete(string error)
        {
        }

        /// <summary>
        /// Closes the sessions first, then releases the handle; nulling it makes a second call skip
        /// the release.
        /// </summary>
        private unsafe void free_struct()
        {
            close();

            SSHConnectionHandle* handle = selfHandle;
            if (handle != null)
            {
                Module1.releaseConnectionHandle(handle);
                Module1.delete(handle, 8);
                selfHandle = null;
            }
        }

        public bool isConnected()
        {
            bool connected;
            lock (this)
            {
                connected = sessions.Count > 0;
            }
            GC.KeepAlive(this);
            return connected;
        }

        public static SSHConnection connectionTo(Uri url, string password)
        {
            if (url == null)
            {
                return null;
            }

            string host = url.Host;
            ushort port = (ushort)url.Port;
            if (port == 0 || port == 65535)
            {
                port = 22;
            }
            string username = url.UserInfo;
            return connectionTo(host, port, username, password);
        }

        /// <summary>
        /// All four values must be non-null and the port non-zero, though empty strings pass; the
        /// host is trimmed, and the returned object is not yet connected.
        /// </summary>
        public static SSHConnection connectionTo(string host, ushort port, string username, string password)
        {
            if (host != null && port != 0 && username != null && password != null)
            {
                SSHConnection connection = new SSHConnection();
                connection._host = host.Trim();
                connection._port = port;
                connection._username = username;
                connection._password = password;
                return connection;
            }
            return null;
        }

        public void removePassword()
        {
            if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_host))
            {
                // The credential target is the URL without the username, with the username stored
                // as the credential's user.
                Uri target = url(_host, null, _port);
                try
                {
                    Credential credential = new Credential(_username, null, target.ToString(), CredentialType.Generic);
                    credential.Delete();
                }
                catch (Exception)
                {
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns null when the credential is missing or loading throws.
        /// </summary>
        public static string savedPass(Uri url, string username)
        {
            if (url != null && !string.IsNullOrEmpty(username))
            {
                try
                {
                    Credential credential = new Credential(username, null, url.ToString(), CredentialType.Generic);
                    if (credential.Load())
                    {
                        return credential.Password;
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        ~SSHConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// The finalizer path frees only the native state; the close queue is disposed only on an
        /// explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    free_struct();
                }
                finally
                {
                    ((IDisposable)closeQueue).Dispose();
                }
            }
            else
            {
                free_struct();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }

    class SSHConnectObject
    {
        public CompleteCallback complete;
        public SSHConnection connection;
        public DiskInfo sshDisk;

        /// <summary>
        /// Brackets the attempt with detectionStart and detectionEnd. On success it detaches the
        /// placeholder sshDisk before makeDisks adds the real ones. The callback gets null on
        /// success or the error text otherwise. If the enumerator is terminated, the method returns
        /// before the callback and isSSHBusy stays set.
        /// </summary>
        public void _connect()
        {
            string error = null;

            DisksEnumerator enumerator = DisksEnumerator.shared;
            enumerator.detectionStart();

            bool ok = connection.connect(ref error);
            if (
                ok
                )
            {
                error = null;

                DisksEnumerator.shared._DetachDisk(sshDisk);
                connection.makeDisks();
            }

            enumerator.detectionEnd();

            if (DisksEnumerator.terminated)
            {
                return;
            }

            complete(error);
            lock (connection)
            {
                connection.isSSHBusy = false;
            }
        }
    }
}
