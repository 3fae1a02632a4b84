using System;
using System.Collections.Generic;
using Renci.SshNet;

namespace NortaRo
{
    /// <summary>
    /// The kind of machine behind an SSH connection, found from its uname and tools.
    /// </summary>
    public enum SSHServerType
    {
        Unknown,
        Linux,
        MacOS,
        Synology,
        QNAP
    }

    /// <summary>
    /// One title/value row of the readable details of an SSH machine.
    /// </summary>
    public class SSHReadableInfo
    {
        public string title;
        public string value;

        public SSHReadableInfo(string title, string value)
        {
            this.title = title;
            this.value = value;
        }
    }

    /// <summary>
    /// One SSH session of a connection; used while a command runs on it.
    /// </summary>
    public class SSHObject
    {
        internal SshClient client;
        public bool used;
        public ulong usedTag;

        public void close()
        {
            SshClient c = client;
            client = null;
            if (c != null)
            {
                try
                {
                    if (c.IsConnected)
                        c.Disconnect();
                }
                catch (Exception)
                {
                }
                c.Dispose();
            }
        }
    }

    /// <summary>
    /// A session to close later, with the use tag it had when it was released.
    /// </summary>
    public class SSHCloseObject
    {
        public SSHObject obj;
        public ulong tag;
    }

    /// <summary>
    /// DRBD devices of a machine and the backing disks of each; a device not listed reads as null.
    /// </summary>
    public class DrbdDevices : Dictionary<string, List<string>>
    {
        public new List<string> this[string device]
        {
            get
            {
                List<string> disks;
                return TryGetValue(device, out disks) ? disks : null;
            }
            set
            {
                ((Dictionary<string, List<string>>)this)[device] = value;
            }
        }
    }

    /// <summary>
    /// The native handle of an SSH connection: it holds a weak reference to its connection.
    /// </summary>
    public struct SSHConnectionHandle
    {
    }

    public delegate void CompleteDiskCallback(string error, DiskInfo disk);
}
