using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Encrypted backups: the password unlocks the class keys of the backup keybag (Manifest.plist
    /// BackupKeyBag: PBKDF2-SHA256 then PBKDF2-SHA1, AES key unwrap of each class key); the class
    /// keys unwrap the manifest key and each file's key; data is AES-256-CBC with a zero IV.
    /// </summary>
    public sealed partial class IdevMaster
    {
        private Dictionary<int, byte[]> m_classKeys;
        private readonly Dictionary<string, byte[]> m_fileKeys = new Dictionary<string, byte[]>();

        private void RememberFileKey(string fileID, byte[] wrapped)
        {
            lock (m_fileKeys) m_fileKeys[fileID] = wrapped;
        }

        private static uint BE(byte[] b, int p)
        {
            return (uint)(b[p] << 24 | b[p + 1] << 16 | b[p + 2] << 8 | b[p + 3]);
        }

        /// <summary>
        /// True when the password opens the keybag; the class keys are kept.
        /// </summary>
        private bool UnlockKeybag(string password)
        {
            var manifest = PropertyListParser.Parse(Path.Combine(m_backupPath, "Manifest.plist")) as NSDictionary;
            NSObject bagObj;
            if (manifest == null || !manifest.TryGetValue("BackupKeyBag", out bagObj) || !(bagObj is NSData))
                throw new IdevException(null, IdevErrorCode.BadManifest);
            byte[] bag = ((NSData)bagObj).Bytes;

            var top = new Dictionary<string, byte[]>();
            var classes = new List<Dictionary<string, byte[]>>();
            Dictionary<string, byte[]> current = null;
            for (int p = 0; p + 8 <= bag.Length;)
            {
                string tag = Encoding.ASCII.GetString(bag, p, 4);
                int len = (int)BE(bag, p + 4);
                byte[] value = new byte[len];
                Array.Copy(bag, p + 8, value, 0, len);
                p += 8 + len;
                if (tag == "UUID" && top.ContainsKey("UUID"))
                {
                    current = new Dictionary<string, byte[]>();
                    classes.Add(current);
                }
                (current ?? top)[tag] = value;
            }

            byte[] key = Encoding.UTF8.GetBytes(password);
            if (top.ContainsKey("DPSL") && top.ContainsKey("DPIC"))
                key = Rfc2898DeriveBytes.Pbkdf2(key, top["DPSL"], (int)BE(top["DPIC"], 0), HashAlgorithmName.SHA256, 32);
            key = Rfc2898DeriveBytes.Pbkdf2(key, top["SALT"], (int)BE(top["ITER"], 0), HashAlgorithmName.SHA1, 32);

            var keys = new Dictionary<int, byte[]>();
            foreach (var c in classes)
            {
                if (!c.ContainsKey("CLAS") || !c.ContainsKey("WPKY")) continue;
                int clas = (int)BE(c["CLAS"], 0);
                uint wrap = c.ContainsKey("WRAP") ? BE(c["WRAP"], 0) : 0;
                if ((wrap & 2) == 0) continue;
                byte[] unwrapped = AesUnwrap(key, c["WPKY"]);
                if (unwrapped == null) return false;
                keys[clas] = unwrapped;
            }
            if (keys.Count == 0) return false;
            m_classKeys = keys;
            return true;
        }

        /// <summary>
        /// RFC 3394 AES key unwrap; null when the integrity check fails (a wrong key).
        /// </summary>
        private static byte[] AesUnwrap(byte[] kek, byte[] wrapped)
        {
            int n = wrapped.Length / 8 - 1;
            if (n < 1) return null;
            byte[] a = new byte[8];
            Array.Copy(wrapped, a, 8);
            var r = new byte[n][];
            for (int i = 0; i < n; i++)
            {
                r[i] = new byte[8];
                Array.Copy(wrapped, 8 + i * 8, r[i], 0, 8);
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = kek;
                var block = new byte[16];
                for (int j = 5; j >= 0; j--)
                {
                    for (int i = n; i >= 1; i--)
                    {
                        ulong t = (ulong)(n * j + i);
                        for (int k = 0; k < 8; k++) block[k] = (byte)(a[k] ^ (byte)(t >> (8 * (7 - k))));
                        Array.Copy(r[i - 1], 0, block, 8, 8);
                        byte[] b = aes.DecryptEcb(block, PaddingMode.None);
                        Array.Copy(b, 0, a, 0, 8);
                        Array.Copy(b, 8, r[i - 1], 0, 8);
                    }
                }
            }
            for (int k = 0; k < 8; k++)
                if (a[k] != 0xA6) return null;
            var result = new byte[n * 8];
            for (int i = 0; i < n; i++) Array.Copy(r[i], 0, result, i * 8, 8);
            return result;
        }

        /// <summary>
        /// A wrapped key stored as a little-endian protection class and the wrapped bytes.
        /// </summary>
        private byte[] UnwrapWithClass(byte[] stored)
        {
            if (m_classKeys == null || stored == null || stored.Length < 4 + 24) return null;
            int clas = BitConverter.ToInt32(stored, 0);
            byte[] classKey;
            if (!m_classKeys.TryGetValue(clas, out classKey)) return null;
            byte[] wrapped = new byte[stored.Length - 4];
            Array.Copy(stored, 4, wrapped, 0, wrapped.Length);
            return AesUnwrap(classKey, wrapped);
        }

        private static byte[] AesCbcDecrypt(byte[] key, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                return aes.DecryptCbc(data, new byte[16], PaddingMode.None);
            }
        }

        /// <summary>
        /// Decrypts Manifest.db into the workspace and returns the copy's path.
        /// </summary>
        private string DecryptManifestDb()
        {
            var manifest = PropertyListParser.Parse(Path.Combine(m_backupPath, "Manifest.plist")) as NSDictionary;
            NSObject mk;
            if (!manifest.TryGetValue("ManifestKey", out mk) || !(mk is NSData))
                throw new IdevException(null, IdevErrorCode.BadManifest);
            byte[] key = UnwrapWithClass(((NSData)mk).Bytes);
            if (key == null)
                throw new IdevException(null, IdevErrorCode.WrongPassword);
            byte[] db = File.ReadAllBytes(Path.Combine(m_backupPath, "Manifest.db"));
            byte[] plain = AesCbcDecrypt(key, db.Length % 16 == 0 ? db : db[..(db.Length - db.Length % 16)]);
            string path = MakeTempFile("manifest", ".db");
            File.WriteAllBytes(path, plain);
            return path;
        }

        /// <summary>
        /// Decrypts one backed-up file into the workspace (once) and returns the copy's path; null
        /// when its key cannot be opened.
        /// </summary>
        private string DecryptFile(ManifestEntry e, string stored)
        {
            string path = Path.Combine(m_builderPath, "decrypted", e.fileID);
            if (File.Exists(path)) return path;
            byte[] wrapped;
            lock (m_fileKeys)
                if (!m_fileKeys.TryGetValue(e.fileID, out wrapped)) return null;
            byte[] key = UnwrapWithClass(wrapped);
            if (key == null) return null;
            byte[] data = File.ReadAllBytes(stored);
            byte[] plain = AesCbcDecrypt(key, data.Length % 16 == 0 ? data : data[..(data.Length - data.Length % 16)]);
            long size = e.size > 0 && e.size <= plain.Length ? e.size : plain.Length;
            if (e.size <= 0 && plain.Length > 0)
            {
                // Without a recorded size the PKCS#7 padding tells the length.
                int pad = plain[plain.Length - 1];
                if (pad >= 1 && pad <= 16) size = plain.Length - pad;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var f = File.Create(path)) f.Write(plain, 0, (int)size);
            return path;
        }
    }
}
