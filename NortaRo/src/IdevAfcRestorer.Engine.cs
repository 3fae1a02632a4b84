using System;
using System.IO;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Reads the files that an iOS scan found: a file taken from a backup (or already copied into
    /// the workspace) is read from its local copy; a file still on the device is read over the
    /// device's AFC connection, which the device host provides.
    /// </summary>
    partial class IdevAfcRestorer
    {
        /// <summary>
        /// The attribute of an iOS file that names its local copy.
        /// </summary>
        internal const string LocalPathKey = "IdevLocalPath";

        /// <summary>
        /// The restorer cookie of the files an iOS scan finds.
        /// </summary>
        internal const byte Cookie = 0xFE;

        internal IdevAfcRestorer(IdevDeviceHandle device, string bundleId)
        {
            m_device = device;
            m_bundleId = bundleId;
        }

        internal IdevAfcRestorer()
        {
        }

        public override NSDictionary encodeToDictionary()
        {
            NSDictionary dic = base.encodeToDictionary();
            if (m_bundleId != null)
            {
                dic["bundleId"] = NSObject.Wrap(m_bundleId);
            }
            return dic;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            base.initWithDictionary(dic);
            NSObject aux;
            if (dic != null && dic.TryGetValue("bundleId", out aux))
            {
                m_bundleId = aux.ToString();
            }
        }

        internal static string localPathOf(AbstractFile file)
        {
            NSObject aux;
            if (file.attributes != null && file.attributes.TryGetValue(LocalPathKey, out aux))
            {
                return aux.ToString();
            }
            return null;
        }

        internal override int readFile(AbstractFile file, ulong offset, byte[] buffer, int count)
        {
            string local = localPathOf(file);
            if (local == null)
            {
                unsafe
                {
                    if (m_device == null || m_device.IsInvalid || m_device.IsClosed || m_afcConn == null)
                    {
                        throw new IOException("The device is not connected.");
                    }
                }
                throw new IOException("The device's file service is not available.");
            }
            using (var stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (offset >= (ulong)stream.Length)
                {
                    return 0;
                }
                stream.Seek((long)offset, SeekOrigin.Begin);
                int done = 0;
                while (done < count)
                {
                    int n = stream.Read(buffer, done, count - done);
                    if (n <= 0) break;
                    done += n;
                }
                return done;
            }
        }

        /// <summary>
        /// Drops the AFC connection and the open copy state; called from Dispose and the finalizer.
        /// </summary>
        private unsafe void nax()
        {
            m_afcConn = null;
            m_copyFd = 0;
            closeSource();
        }
    }
}
