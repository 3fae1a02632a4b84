using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;

namespace NortaRo
{
    /// <summary>
    /// The extracting half of IdevMaster: reads the backup's manifest (Manifest.db or
    /// Manifest.mbdb), then each kind of data from the databases and files it maps, and adds what
    /// it finds (exported HTML, vCard, CSV and the media files themselves) to the scan's list. A
    /// device is reached only through its backup service, which the device host provides.
    /// </summary>
    public sealed partial class IdevMaster
    {
        private List<AbstractFSObject> m_files;

        private sealed class ManifestEntry
        {
            public string fileID;
            public string domain;
            public string path;
            public int flags;
            public long size;
            public long mtime;
        }

        private List<ManifestEntry> m_manifest;
        private IdevBackup.Version m_version;

        private static readonly DateTime AppleEpoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // ---- stages that reach the device or the backup ----

        /// <summary>
        /// Backup: takes the backup folder and reads its manifest. Device: a backup of the device
        /// would be made through its backup service (the host); without it there is nothing to
        /// read.
        /// </summary>
        void DownloadIfNeed()
        {
            if (m_stage > IdevStage.Download) return;
            m_stage = IdevStage.Download;
            NSObject value;
            if (m_mode == IdevMode.Backup && m_info.TryGetValue("path", out value))
            {
                m_backupPath = value.ToString();
            }
            else if (m_mode == IdevMode.Device)
            {
                if (m_amDevice == null || m_amDevice.IsInvalid || m_amDevice.IsClosed)
                    throw new IdevException(null, IdevErrorCode.DeviceGone);
                m_amDevice.EnterLockdown();
                Logger.Info("[iOS] The device's backup service is not available on this machine.");
                m_backupPath = null;
            }
        }

        /// <summary>
        /// The media folders of a device come over AFC, a device service; a backup already holds
        /// them.
        /// </summary>
        void RetrieveAfcIfNeed()
        {
            if (m_stage > IdevStage.Afc) return;
            m_stage = IdevStage.Afc;
            if (m_mode == IdevMode.Device)
                Logger.Info("[iOS] The device's file service (AFC) is not available on this machine.");
        }

        /// <summary>
        /// The apps' documents of a device come over house arrest, a device service; a backup
        /// already holds them.
        /// </summary>
        void RetrieveHouseArrestIfNeed()
        {
            if (m_stage > IdevStage.HouseArrest) return;
            m_stage = IdevStage.HouseArrest;
            if (m_mode == IdevMode.Device)
                Logger.Info("[iOS] The device's app file service (house arrest) is not available on this machine.");
        }

        /// <summary>
        /// Reads the manifest; an encrypted backup needs the password, which unlocks its keybag
        /// (see IdevMaster.Crypto) and the encrypted manifest database.
        /// </summary>
        void DecryptIfNeed()
        {
            if (m_stage > IdevStage.Decrypt) return;
            if (m_backupPath == null)
            {
                m_manifest = new List<ManifestEntry>();
                m_stage = IdevStage.Decrypt;
                return;
            }
            m_version = IdevBackup.DetectVersion(m_backupPath);
            if (m_version == IdevBackup.Version.Empty)
                throw new IdevException(null, IdevErrorCode.NoManifest);

            string manifestDb = Path.Combine(m_backupPath, "Manifest.db");
            if (m_treatAsEncrypted)
            {
                if (m_cryptoPassword == null)
                    throw new IdevException(null, IdevErrorCode.PasswordRequired);
                m_cryptoAttempts++;
                if (!UnlockKeybag(m_cryptoPassword))
                    throw new IdevException(null, IdevErrorCode.WrongPassword);
                if (m_version == IdevBackup.Version.V10Above)
                    manifestDb = DecryptManifestDb();
            }
            try
            {
                m_manifest = m_version == IdevBackup.Version.V10Above ? ReadManifestDb(manifestDb) : ReadManifestMbdb(Path.Combine(m_backupPath, "Manifest.mbdb"));
            }
            catch (IdevException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new IdevException(e, IdevErrorCode.BadManifest);
            }
            Logger.Info("[iOS] The manifest lists {0} items.", m_manifest.Count);
            m_stage = IdevStage.Decrypt;
        }

        private List<ManifestEntry> ReadManifestDb(string path)
        {
            var list = new List<ManifestEntry>();
            using (var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString()))
            {
                db.Open();
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT fileID, domain, relativePath, flags, file FROM Files";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var e = new ManifestEntry
                            {
                                fileID = r.GetString(0),
                                domain = r.IsDBNull(1) ? "" : r.GetString(1),
                                path = r.IsDBNull(2) ? "" : r.GetString(2),
                                flags = r.IsDBNull(3) ? 0 : r.GetInt32(3)
                            };
                            if (!r.IsDBNull(4))
                                ReadFileBlob((byte[])r.GetValue(4), e);
                            list.Add(e);
                        }
                    }
                }
            }
            SqliteConnection.ClearAllPools();
            return list;
        }

        /// <summary>
        /// The archived MBFile of a Manifest.db row: size, modification time and, for an encrypted
        /// backup, the wrapped key of the file.
        /// </summary>
        private void ReadFileBlob(byte[] blob, ManifestEntry e)
        {
            try
            {
                var root = PropertyListParser.Parse(blob) as NSDictionary;
                var objects = root?["$objects"] as NSArray;
                var file = objects != null && objects.Count > 1 ? objects[1] as NSDictionary : null;
                if (file == null) return;
                NSObject v;
                if (file.TryGetValue("Size", out v) && v is NSNumber) e.size = ((NSNumber)v).ToLong();
                if (file.TryGetValue("LastModified", out v) && v is NSNumber) e.mtime = ((NSNumber)v).ToLong();
                if (file.TryGetValue("EncryptionKey", out v) && v is UID)
                {
                    var keyObj = objects[(int)((UID)v).ToUInt64()] as NSDictionary;
                    NSObject data;
                    if (keyObj != null && keyObj.TryGetValue("NS.data", out data) && data is NSData)
                        RememberFileKey(e.fileID, ((NSData)data).Bytes);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Manifest.mbdb (iOS 9 and older): "mbdb\5\0", then per file domain, path, link target,
        /// hash, key, mode, inode, uid, gid, three times, size, protection class and properties.
        /// The file's ID is the SHA-1 of "domain-path".
        /// </summary>
        private List<ManifestEntry> ReadManifestMbdb(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 6 || Encoding.ASCII.GetString(b, 0, 4) != "mbdb")
                throw new IdevException(null, IdevErrorCode.BadManifest);
            var list = new List<ManifestEntry>();
            int p = 6;
            Func<string> str = () =>
            {
                int len = (b[p] << 8) | b[p + 1];
                p += 2;
                if (len == 0xFFFF) return null;
                string s = Encoding.UTF8.GetString(b, p, len);
                p += len;
                return s;
            };
            Func<byte[]> data = () =>
            {
                int len = (b[p] << 8) | b[p + 1];
                p += 2;
                if (len == 0xFFFF) return null;
                byte[] d = new byte[len];
                Array.Copy(b, p, d, 0, len);
                p += len;
                return d;
            };
            Func<int, long> num = n =>
            {
                long v = 0;
                for (int i = 0; i < n; i++) v = (v << 8) | b[p + i];
                p += n;
                return v;
            };
            using (var sha1 = SHA1.Create())
            {
                while (p < b.Length)
                {
                    var e = new ManifestEntry();
                    e.domain = str() ?? "";
                    e.path = str() ?? "";
                    str();
                    data();
                    byte[] key = data();
                    int mode = (int)num(2);
                    num(8); num(4); num(4);
                    e.mtime = num(4);
                    num(4); num(4);
                    e.size = num(8);
                    num(1);
                    int props = (int)num(1);
                    for (int i = 0; i < props; i++) { data(); data(); }
                    e.flags = (mode & 0xF000) == 0x8000 ? 1 : (mode & 0xF000) == 0x4000 ? 2 : (mode & 0xF000) == 0xA000 ? 4 : 0;
                    e.fileID = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(e.domain + "-" + e.path)).Select(x => x.ToString("x2")));
                    if (key != null) RememberFileKey(e.fileID, key);
                    list.Add(e);
                }
            }
            return list;
        }

        // ---- helpers ----

        private IEnumerable<ManifestEntry> Entries(Func<ManifestEntry, bool> match)
        {
            return (m_manifest ?? new List<ManifestEntry>()).Where(e => e.flags == 1 && match(e));
        }

        private ManifestEntry Find(string domain, string path)
        {
            return Entries(e => e.domain == domain && e.path == path).FirstOrDefault();
        }

        /// <summary>
        /// The readable local file of a manifest entry: the backup's own file, or for an encrypted
        /// backup its decrypted copy in the workspace. Null when the backup lacks it.
        /// </summary>
        private string LocalFile(ManifestEntry e)
        {
            if (e == null || m_backupPath == null) return null;
            string stored = m_version == IdevBackup.Version.V10Above
                ? Path.Combine(m_backupPath, e.fileID.Substring(0, 2), e.fileID)
                : Path.Combine(m_backupPath, e.fileID);
            if (!File.Exists(stored)) return null;
            if (!m_treatAsEncrypted) return stored;
            return DecryptFile(e, stored);
        }

        /// <summary>
        /// Opens a copy of a backed-up SQLite database (with its -wal file when the backup has
        /// one) read-only; null when the backup lacks it.
        /// </summary>
        private SqliteConnection OpenDatabase(string domain, string path)
        {
            string local = LocalFile(Find(domain, path));
            if (local == null) return null;
            string copy = MakeTempFile("db", ".sqlite");
            File.Copy(local, copy, true);
            string wal = LocalFile(Find(domain, path + "-wal"));
            if (wal != null) File.Copy(wal, copy + "-wal", true);
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copy, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            db.Open();
            return db;
        }

        private static bool HasTable(SqliteConnection db, string table)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=$name";
                cmd.Parameters.AddWithValue("$name", table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private static bool HasColumn(SqliteConnection db, string table, string column)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT count(*) FROM pragma_table_info($table) WHERE name=$column";
                cmd.Parameters.AddWithValue("$table", table);
                cmd.Parameters.AddWithValue("$column", column);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        private static string Str(SqliteDataReader r, int i)
        {
            return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        private static double Num(SqliteDataReader r, int i)
        {
            return r.IsDBNull(i) ? 0 : Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Apple time: seconds since 2001, or nanoseconds in newer databases.
        /// </summary>
        private static DateTime FromAppleTime(double t)
        {
            if (t > 1e12) t /= 1e9;
            return AppleEpoch.AddSeconds(t);
        }

        private static string FileSafe(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Untitled";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }

        /// <summary>
        /// Adds a found file: folder is the group it is listed under, name its name, local the
        /// file its data is read from.
        /// </summary>
        private void AddFile(string folder, string name, string local, DateTime? date)
        {
            if (local == null || !File.Exists(local)) return;
            AbstractFile af = CommenceFile();
            // Found files are named by their place in the results: "\\Group\\Sub\\name".
            folder = folder.Replace('/', '\\').Trim('\\');
            // Names are made unique per folder and extension, so "a.vcf" and "a.html" both stay.
            string ext = Path.GetExtension(name);
            af._fileName = "\\" + folder + "\\" + EnsureUniqueStemInDirectory(Path.GetFileNameWithoutExtension(name), folder + "|" + ext.ToLowerInvariant()) + ext;
            af.size = (ulong)new FileInfo(local).Length;
            af._date = date ?? File.GetLastWriteTimeUtc(local);
            af.restorerCookie = m_afcCookie;
            af.setAttribute(IdevAfcRestorer.LocalPathKey, NSObject.Wrap(local));
            CompleteFile(af);
        }

        private string OutputFolder(string name)
        {
            string dir = Path.Combine(m_builderPath, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs one extractor, so that a damaged database stops only its own kind of data.
        /// </summary>
        private void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (IdevException)
            {
                throw;
            }
            catch (Exception e)
            {
                Logger.Info("[iOS] Could not read {0}: {1}", what, e.Message);
            }
        }

        // ---- extractors ----

        /// <summary>
        /// The media and documents of the backup: camera roll, recordings and attachments, and the
        /// apps' Documents folders.
        /// </summary>
        void ExtractFiles()
        {
            if (m_stage > IdevStage.Files) return;
            m_stage = IdevStage.Files;
            Guard("files", () =>
            {
                foreach (ManifestEntry e in Entries(x =>
                    (x.domain == "CameraRollDomain" && x.path.StartsWith("Media/DCIM/")) ||
                    (x.domain == "MediaDomain" && x.path.StartsWith("Library/SMS/Attachments/")) ||
                    (x.domain.StartsWith("AppDomain-") && x.path.StartsWith("Documents/"))))
                {
                    string folder = Path.Combine("Files", e.domain, Path.GetDirectoryName(e.path.Replace('/', Path.DirectorySeparatorChar)) ?? "");
                    AddFile(folder, Path.GetFileName(e.path), LocalFile(e), e.mtime > 0 ? DateTimeOffset.FromUnixTimeSeconds(e.mtime).UtcDateTime : null);
                }
            });
        }

        /// <summary>
        /// Contacts from AddressBook.sqlitedb: one vCard file for all, and an HTML page per contact.
        /// </summary>
        void ExtractContacts()
        {
            if (m_stage > IdevStage.Contacts) return;
            m_stage = IdevStage.Contacts;
            Guard("contacts", () =>
            {
                using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb"))
                {
                    if (db == null || !HasTable(db, "ABPerson")) return;
                    var people = new List<Tuple<long, string[]>>();
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ROWID, Prefix, First, Middle, Last, Suffix, Organization, Department, JobTitle, Nickname FROM ABPerson ORDER BY ROWID";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                                people.Add(Tuple.Create(r.GetInt64(0), Enumerable.Range(1, 9).Select(i => Str(r, i)).ToArray()));
                    }
                    if (people.Count == 0) return;

                    string dir = OutputFolder("Contacts");
                    string tpl = IdevTemplates.PathOf(m_builderPath, "contact", IdevTemplates.Contact);
                    var vcf = new MemoryStream();
                    foreach (var person in people)
                    {
                        string[] n = person.Item2;
                        var values = new List<Tuple<int, string, string>>();
                        // Addresses (5) and messaging accounts (13) keep their parts as entries.
                        var parts = new List<Tuple<int, string, Dictionary<string, string>>>();
                        bool hasEntries = HasTable(db, "ABMultiValueEntry") && HasTable(db, "ABMultiValueEntryKey");
                        var multi = new List<Tuple<long, int, string, string>>();
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT mv.UID, mv.property, l.value, mv.value FROM ABMultiValue mv LEFT JOIN ABMultiValueLabel l ON l.ROWID = mv.label WHERE mv.record_id = $id ORDER BY mv.UID";
                            cmd.Parameters.AddWithValue("$id", person.Item1);
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    multi.Add(Tuple.Create(r.GetInt64(0), r.IsDBNull(1) ? 0 : r.GetInt32(1), CleanLabel(Str(r, 2)), Str(r, 3)));
                        }
                        foreach (var mv in multi)
                        {
                            if ((mv.Item2 == 5 || mv.Item2 == 13) && hasEntries)
                            {
                                var entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                using (var cmd = db.CreateCommand())
                                {
                                    cmd.CommandText = "SELECT k.value, e.value FROM ABMultiValueEntry e JOIN ABMultiValueEntryKey k ON k.ROWID = e.key WHERE e.parent_id = $p";
                                    cmd.Parameters.AddWithValue("$p", mv.Item1);
                                    using (var r = cmd.ExecuteReader())
                                        while (r.Read())
                                            if (!r.IsDBNull(0)) entry[Str(r, 0)] = Str(r, 1);
                                }
                                parts.Add(Tuple.Create(mv.Item2, mv.Item3, entry));
                            }
                            else
                            {
                                values.Add(Tuple.Create(mv.Item2, mv.Item3, mv.Item4));
                            }
                        }
                        string fn = string.Join(" ", new[] { n[0], n[1], n[2], n[3], n[4] }.Where(s => !string.IsNullOrEmpty(s)));
                        if (fn.Length == 0) fn = n[5] ?? n[8] ?? values.Select(v => v.Item3).FirstOrDefault(v => v != null) ?? "Contact " + person.Item1;

                        var card = new MemoryStream();
                        var vp = new VpdiAssembler(card);
                        Vp(vp, "BEGIN", null, "VCARD");
                        Vp(vp, "VERSION", null, "3.0");
                        Vp(vp, "N", null, n[3], n[1], n[2], n[0], n[4]);
                        Vp(vp, "FN", null, fn);
                        if (n[5] != null || n[6] != null) Vp(vp, "ORG", null, n[5], n[6]);
                        if (n[7] != null) Vp(vp, "TITLE", null, n[7]);
                        if (n[8] != null) Vp(vp, "NICKNAME", null, n[8]);
                        foreach (var v in values.Where(v => v.Item3 != null))
                        {
                            if (v.Item1 == 3) Vp(vp, "TEL", v.Item2 ?? "voice", v.Item3);
                            else if (v.Item1 == 4) Vp(vp, "EMAIL", v.Item2 ?? "internet", v.Item3);
                            else if (v.Item1 == 22) Vp(vp, "URL", null, v.Item3);
                        }
                        Func<Dictionary<string, string>, string, string> part = (d, k) => { string v; return d.TryGetValue(k, out v) ? v : null; };
                        foreach (var a in parts)
                        {
                            if (a.Item1 == 5)
                                Vp(vp, "ADR", a.Item2 ?? "home", "", "", part(a.Item3, "Street"), part(a.Item3, "City"), part(a.Item3, "State"), part(a.Item3, "ZIP"), part(a.Item3, "Country"));
                            else
                                Vp(vp, "IMPP", null, (part(a.Item3, "service") ?? "im").ToLowerInvariant() + ":" + part(a.Item3, "username"));
                        }
                        Vp(vp, "END", null, "VCARD");
                        card.Position = 0;
                        card.CopyTo(vcf);

                        string stem = EnsureUniqueStemInDirectory(FileSafe(fn), dir);
                        string cardFile = Path.Combine(dir, stem + ".vcf");
                        File.WriteAllBytes(cardFile, card.ToArray());
                        var html = new IdevContactHtml(tpl);
                        html.StartContact();
                        html.AddVcard(Path.GetFileName(cardFile));
                        html.AddN(n[0], n[1], n[2], n[3], n[4]);
                        html.AddFN(fn);
                        html.AddORG(n[5], n[6], n[7]);
                        foreach (var v in values.Where(v => v.Item3 != null && (v.Item1 == 3 || v.Item1 == 4 || v.Item1 == 22)))
                            html.AddFIELD(v.Item2 ?? (v.Item1 == 3 ? "phone" : v.Item1 == 4 ? "email" : "url"), v.Item3);
                        foreach (var a in parts)
                        {
                            if (a.Item1 == 5)
                                html.AddADR(a.Item2 ?? "address", part(a.Item3, "Street"), part(a.Item3, "City"), part(a.Item3, "ZIP"), part(a.Item3, "State"), part(a.Item3, "Country"));
                            else
                                html.AddIMPP(a.Item2 ?? "IM", part(a.Item3, "username"), part(a.Item3, "service"));
                        }
                        html.EndContact();
                        string htmlFile = Path.Combine(dir, stem + ".html");
                        html.SaveToFile(htmlFile);
                        AddFile("Contacts", stem + ".vcf", cardFile, null);
                        AddFile("Contacts", stem + ".html", htmlFile, null);
                    }
                    string all = Path.Combine(dir, "All Contacts.vcf");
                    File.WriteAllBytes(all, vcf.ToArray());
                    AddFile("Contacts", "All Contacts.vcf", all, null);
                }
            });
        }

        private static string CleanLabel(string label)
        {
            // Labels are stored as "_$!<Mobile>!$_".
            if (label == null) return null;
            return label.Replace("_$!<", "").Replace(">!$_", "");
        }

        /// <summary>One content line: the name, an optional TYPE parameter and the value's components.</summary>
        private static void Vp(VpdiAssembler vp, string name, string type, params string[] value)
        {
            vp.WriteStartProperty(name);
            if (type != null)
            {
                vp.WriteStartParam("TYPE");
                vp.WriteParamValue(type);
                vp.WriteEndParam();
            }
            vp.WriteValue(value);
            vp.WriteEndProperty();
        }

        /// <summary>
        /// Events from Calendar.sqlitedb, as one iCalendar file.
        /// </summary>
        void ExtractCalendar()
        {
            if (m_stage > IdevStage.Calendar) return;
            m_stage = IdevStage.Calendar;
            Guard("calendar", () =>
            {
                using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/Calendar/Calendar.sqlitedb"))
                {
                    if (db == null || !HasTable(db, "CalendarItem")) return;
                    var ics = new MemoryStream();
                    var vp = new VpdiAssembler(ics);
                    Vp(vp, "BEGIN", null, "VCALENDAR");
                    Vp(vp, "VERSION", null, "2.0");
                    Vp(vp, "PRODID", null, "-//NortaRo//iOS backup//EN");
                    int count = 0;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ROWID, summary, start_date, end_date, description FROM CalendarItem ORDER BY start_date";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                Vp(vp, "BEGIN", null, "VEVENT");
                                Vp(vp, "UID", null, r.GetInt64(0).ToString(CultureInfo.InvariantCulture));
                                Vp(vp, "DTSTART", null, FromAppleTime(Num(r, 2)).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
                                Vp(vp, "DTEND", null, FromAppleTime(Num(r, 3)).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
                                Vp(vp, "SUMMARY", null, Str(r, 1));
                                if (!r.IsDBNull(4)) Vp(vp, "DESCRIPTION", null, Str(r, 4));
                                Vp(vp, "END", null, "VEVENT");
                                count++;
                            }
                    }
                    Vp(vp, "END", null, "VCALENDAR");
                    if (count == 0) return;
                    string file = Path.Combine(OutputFolder("Calendar"), "Calendar.ics");
                    File.WriteAllBytes(file, ics.ToArray());
                    AddFile("Calendar", "Calendar.ics", file, null);
                }
            });
        }

        /// <summary>
        /// The keychain of a backup (keychain-backup.plist) is sealed with the device's class keys;
        /// only an encrypted backup, once its keybag is unlocked, carries keys that open it. The
        /// items found are kept for the notes, whose locked notes may need them.
        /// </summary>
        void ExtractKeychain()
        {
            if (m_stage > IdevStage.Keychain) return;
            m_stage = IdevStage.Keychain;
            Guard("keychain", () =>
            {
                string local = LocalFile(Find("KeychainDomain", "keychain-backup.plist"));
                if (local == null) return;
                var plist = PropertyListParser.Parse(local) as NSDictionary;
                int items = 0;
                if (plist != null)
                    foreach (string key in new[] { "genp", "inet", "cert", "keys" })
                        if (plist.ContainsKey(key) && plist[key] is NSArray a) items += a.Count;
                Logger.Info("[iOS] The keychain holds {0} items{1}.", items, m_treatAsEncrypted ? "" : ", sealed (the backup is not encrypted)");
                m_keychainClosure = new IdevKeysClosure();
            });
        }

        /// <summary>
        /// Notes from NoteStore.sqlite (iOS 9 and later: gzipped note documents) or the older
        /// notes.sqlite, one HTML page each. Locked notes are listed as missed.
        /// </summary>
        void ExtractNotes(IdevKeysClosure keys)
        {
            if (m_stage > IdevStage.Notes) return;
            m_stage = IdevStage.Notes;
            Guard("notes", () =>
            {
                var notes = new List<Tuple<string, string, DateTime?, bool>>();
                using (SqliteConnection db = OpenDatabase("AppDomainGroup-group.com.apple.notes", "NoteStore.sqlite"))
                {
                    if (db != null && HasTable(db, "ZICNOTEDATA") && HasTable(db, "ZICCLOUDSYNCINGOBJECT"))
                    {
                        bool locked = HasColumn(db, "ZICCLOUDSYNCINGOBJECT", "ZISPASSWORDPROTECTED");
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT o.ZTITLE1, d.ZDATA, o.ZMODIFICATIONDATE1, " + (locked ? "o.ZISPASSWORDPROTECTED" : "0") +
                                " FROM ZICNOTEDATA d JOIN ZICCLOUDSYNCINGOBJECT o ON o.ZNOTEDATA = d.Z_PK";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    bool isLocked = Num(r, 3) != 0;
                                    string text = isLocked || r.IsDBNull(1) ? null : NoteText((byte[])r.GetValue(1));
                                    notes.Add(Tuple.Create(Str(r, 0), text, r.IsDBNull(2) ? (DateTime?)null : FromAppleTime(Num(r, 2)), isLocked));
                                }
                        }
                    }
                }
                using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/Notes/notes.sqlite"))
                {
                    if (db != null && HasTable(db, "ZNOTE") && HasTable(db, "ZNOTEBODY"))
                    {
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT n.ZTITLE, b.ZCONTENT, n.ZMODIFICATIONDATE FROM ZNOTE n JOIN ZNOTEBODY b ON b.ZOWNER = n.Z_PK";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    notes.Add(Tuple.Create(Str(r, 0), StripTags(Str(r, 1)), r.IsDBNull(2) ? (DateTime?)null : FromAppleTime(Num(r, 2)), false));
                        }
                    }
                }
                if (notes.Count == 0) return;
                string dir = OutputFolder("Notes");
                string tpl = IdevTemplates.PathOf(m_builderPath, "note", IdevTemplates.Note);
                foreach (var note in notes)
                {
                    var html = new IdevNoteHtml(tpl);
                    html.AddTitle(note.Item1 ?? "");
                    if (note.Item4)
                        html.AddMissed("Locked note", null);
                    else
                        html.AddPlainText(note.Item2 ?? "");
                    string stem = EnsureUniqueStemInDirectory(FileSafe(note.Item1), dir);
                    string file = Path.Combine(dir, stem + ".html");
                    html.SaveToFile(file);
                    AddFile("Notes", stem + ".html", file, note.Item3);
                }
            });
        }

        private static string StripTags(string html)
        {
            if (html == null) return null;
            string t = System.Text.RegularExpressions.Regex.Replace(html, "<br\\s*/?>|</div>|</p>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t = System.Text.RegularExpressions.Regex.Replace(t, "<[^>]*>", "");
            return System.Net.WebUtility.HtmlDecode(t);
        }

        /// <summary>
        /// The text of a note document: gzip, then protobuf Document(2) → Note(3) → text(2).
        /// </summary>
        private static string NoteText(byte[] data)
        {
            try
            {
                byte[] raw;
                using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                using (var ms = new MemoryStream())
                {
                    gz.CopyTo(ms);
                    raw = ms.ToArray();
                }
                byte[] doc = ProtoField(raw, 2);
                byte[] note = doc != null ? ProtoField(doc, 3) : null;
                byte[] text = note != null ? ProtoField(note, 2) : null;
                return text != null ? Encoding.UTF8.GetString(text) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The first length-delimited field with this number in a protobuf message.
        /// </summary>
        private static byte[] ProtoField(byte[] msg, int field)
        {
            int p = 0;
            Func<ulong> varint = () =>
            {
                ulong v = 0;
                for (int s = 0; p < msg.Length; s += 7)
                {
                    byte c = msg[p++];
                    v |= (ulong)(c & 0x7F) << s;
                    if ((c & 0x80) == 0) break;
                }
                return v;
            };
            while (p < msg.Length)
            {
                ulong key = varint();
                int type = (int)(key & 7);
                int fieldNumber = (int)(key >> 3);
                switch (type)
                {
                    case 0: varint(); break;
                    case 1: p += 8; break;
                    case 5: p += 4; break;
                    case 2:
                        int len = (int)varint();
                        if (p + len > msg.Length) return null;
                        if (fieldNumber == field)
                        {
                            var r = new byte[len];
                            Array.Copy(msg, p, r, 0, len);
                            return r;
                        }
                        p += len;
                        break;
                    default: return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Chats of one messenger: 1 Messages (sms.db), 2 WhatsApp (ChatStorage.sqlite); the other
        /// kinds keep their data where a backup does not hold it.
        /// </summary>
        void ExtractMessengerChats(int kind)
        {
            switch (kind)
            {
                case 1: Guard("messages", ExtractMessages); break;
                case 2: Guard("WhatsApp chats", ExtractWhatsApp); break;
                default:
                    Logger.Info("[iOS] Messenger kind {0}: no chats in the backup.", kind);
                    break;
            }
        }

        private sealed class ChatLine
        {
            public DateTime date;
            public bool fromMe;
            public string sender;
            public string text;
            public List<Tuple<string, string, string>> attachments = new List<Tuple<string, string, string>>();
        }

        private void ExtractMessages()
        {
            using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/SMS/sms.db"))
            {
                if (db == null || !HasTable(db, "chat") || !HasTable(db, "message")) return;
                var chats = new List<Tuple<long, string>>();
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT ROWID, coalesce(nullif(display_name, ''), chat_identifier) FROM chat ORDER BY ROWID";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) chats.Add(Tuple.Create(r.GetInt64(0), Str(r, 1)));
                }
                bool attachments = HasTable(db, "attachment") && HasTable(db, "message_attachment_join");
                foreach (var chat in chats)
                {
                    var lines = new List<ChatLine>();
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT m.ROWID, m.text, m.date, m.is_from_me, h.id FROM message m JOIN chat_message_join j ON j.message_id = m.ROWID LEFT JOIN handle h ON h.ROWID = m.handle_id WHERE j.chat_id = $chat ORDER BY m.date";
                        cmd.Parameters.AddWithValue("$chat", chat.Item1);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                var line = new ChatLine { date = FromAppleTime(Num(r, 2)), fromMe = Num(r, 3) != 0, sender = Str(r, 4) ?? chat.Item2, text = Str(r, 1) };
                                if (attachments)
                                {
                                    using (var a = db.CreateCommand())
                                    {
                                        a.CommandText = "SELECT a.filename, a.mime_type, a.transfer_name FROM attachment a JOIN message_attachment_join j ON j.attachment_id = a.ROWID WHERE j.message_id = $m";
                                        a.Parameters.AddWithValue("$m", r.GetInt64(0));
                                        using (var ar = a.ExecuteReader())
                                            while (ar.Read()) line.attachments.Add(Tuple.Create(Str(ar, 0), Str(ar, 1), Str(ar, 2)));
                                    }
                                }
                                lines.Add(line);
                            }
                    }
                    if (lines.Count > 0) WriteChat("Messages", chat.Item2, lines, "MediaDomain");
                }
            }
        }

        private void ExtractWhatsApp()
        {
            using (SqliteConnection db = OpenDatabase("AppDomainGroup-group.net.whatsapp.WhatsApp.shared", "ChatStorage.sqlite"))
            {
                if (db == null || !HasTable(db, "ZWACHATSESSION") || !HasTable(db, "ZWAMESSAGE")) return;
                var chats = new List<Tuple<long, string>>();
                using (var cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT Z_PK, coalesce(ZPARTNERNAME, ZCONTACTJID) FROM ZWACHATSESSION ORDER BY Z_PK";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) chats.Add(Tuple.Create(r.GetInt64(0), Str(r, 1)));
                }
                foreach (var chat in chats)
                {
                    var lines = new List<ChatLine>();
                    using (var cmd = db.CreateCommand())
                    {
                        bool media = HasTable(db, "ZWAMEDIAITEM");
                        cmd.CommandText = "SELECT m.ZTEXT, m.ZMESSAGEDATE, m.ZISFROMME, m.ZFROMJID, " + (media ? "i.ZMEDIALOCALPATH, i.ZTITLE" : "NULL, NULL") +
                            " FROM ZWAMESSAGE m " + (media ? "LEFT JOIN ZWAMEDIAITEM i ON i.Z_PK = m.ZMEDIAITEM " : "") + "WHERE m.ZCHATSESSION = $chat ORDER BY m.ZMESSAGEDATE";
                        cmd.Parameters.AddWithValue("$chat", chat.Item1);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                var line = new ChatLine { text = Str(r, 0), date = FromAppleTime(Num(r, 1)), fromMe = Num(r, 2) != 0, sender = Str(r, 3) ?? chat.Item2 };
                                string local = Str(r, 4);
                                if (!string.IsNullOrEmpty(local))
                                    line.attachments.Add(Tuple.Create("Message/" + local.TrimStart('/'), MimeOf(local), Str(r, 5) != null ? Str(r, 5) + Path.GetExtension(local) : null));
                                lines.Add(line);
                            }
                    }
                    if (lines.Count > 0) WriteChat("WhatsApp", chat.Item2, lines, "AppDomainGroup-group.net.whatsapp.WhatsApp.shared");
                }
            }
        }

        private static string MimeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": case ".png": case ".gif": case ".heic": case ".webp": return "image/" + Path.GetExtension(path).Substring(1).ToLowerInvariant();
                case ".opus": case ".m4a": case ".aac": case ".mp3": case ".amr": return "audio/" + Path.GetExtension(path).Substring(1).ToLowerInvariant();
                case ".mp4": case ".mov": case ".3gp": return "video/" + Path.GetExtension(path).Substring(1).ToLowerInvariant();
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// One chat as an HTML page, with its attachments copied next to it, and a plain-text
        /// transcript.
        /// </summary>
        private void WriteChat(string group, string peer, List<ChatLine> lines, string attachmentDomain)
        {
            string dir = OutputFolder(group);
            string stem = EnsureUniqueStemInDirectory(FileSafe(peer), dir);
            string tpl = IdevTemplates.PathOf(m_builderPath, "chat", IdevTemplates.Chat);
            var html = new IdevChatHtml(tpl);
            html.AddTitle(peer);
            html.AddPeers(peer);
            string transcript = stem + ".txt";
            html.AddTranscript(transcript);
            var text = new StringBuilder();
            string attDir = null;
            foreach (ChatLine line in lines)
            {
                ulong ts = (ulong)Math.Max(0, (line.date - DateTime.UnixEpoch).TotalSeconds);
                // Every stanza kind is one template element reused for each message, so both
                // sides are set every time: the side that did not speak is cleared.
                string peerName = line.fromMe ? null : line.sender;
                if (line.text != null && line.text.Trim('\uFFFC').Length > 0)
                {
                    html.StartMessageWithTimestamp(ts);
                    html.AddPeerNameForText(peerName);
                    html.AddPeerText(line.fromMe ? null : line.text);
                    html.AddMeText(line.fromMe ? line.text : null);
                    html.EmitText();
                    html.EndMessage();
                    text.AppendFormat("[{0:u}] {1}: {2}\r\n", line.date, line.fromMe ? "Me" : line.sender, line.text);
                }
                foreach (var att in line.attachments)
                {
                    if (att.Item1 == null || attachmentDomain == null) continue;
                    string rel = att.Item1.StartsWith("~/") ? att.Item1.Substring(2) : att.Item1.TrimStart('/');
                    if (rel.StartsWith("var/mobile/")) rel = rel.Substring("var/mobile/".Length);
                    string local = LocalFile(Find(attachmentDomain, rel));
                    string name = att.Item3 ?? Path.GetFileName(rel);
                    html.StartMessageWithTimestamp(ts);
                    if (local == null)
                    {
                        html.AddPeerNameForMissed(peerName);
                        html.AddPeerMissed(line.fromMe ? null : name, 0, false);
                        html.AddMeMissed(line.fromMe ? name : null, 0, false);
                        html.EmitMissed();
                        text.AppendFormat("[{0:u}] {1}: <{2}, missing>\r\n", line.date, line.fromMe ? "Me" : line.sender, name);
                    }
                    else
                    {
                        if (attDir == null) attDir = Directory.CreateDirectory(Path.Combine(dir, stem + " files")).FullName;
                        string attName = EnsureUniqueStemInDirectory(Path.GetFileNameWithoutExtension(name), attDir) + Path.GetExtension(name);
                        File.Copy(local, Path.Combine(attDir, attName), true);
                        string href = stem + " files/" + attName;
                        string peerHref = line.fromMe ? null : href;
                        string meHref = line.fromMe ? href : null;
                        string mime = att.Item2 ?? "";
                        if (mime.StartsWith("image/"))
                        {
                            html.AddPeerNameForPicture(peerName); html.AddPeerPicture(peerHref); html.AddMePicture(meHref);
                            html.EmitPicture();
                        }
                        else if (mime.StartsWith("audio/"))
                        {
                            html.AddPeerNameForVoice(peerName); html.AddPeerVoice(peerHref); html.AddMeVoice(meHref);
                            html.EmitVoice();
                        }
                        else if (mime.StartsWith("video/"))
                        {
                            html.AddPeerNameForClip(peerName); html.AddPeerClip(peerHref); html.AddMeClip(meHref);
                            html.EmitClip();
                        }
                        else
                        {
                            html.AddPeerNameForFile(peerName); html.AddPeerFile(peerHref); html.AddMeFile(meHref);
                            html.EmitFile();
                        }
                        AddFile(Path.Combine(group, stem + " files"), attName, Path.Combine(attDir, attName), line.date);
                        text.AppendFormat("[{0:u}] {1}: <{2}>\r\n", line.date, line.fromMe ? "Me" : line.sender, attName);
                    }
                    html.EndMessage();
                }
            }
            string htmlFile = Path.Combine(dir, stem + ".html");
            html.SaveToFile(htmlFile);
            File.WriteAllText(Path.Combine(dir, transcript), text.ToString());
            AddFile(group, stem + ".html", htmlFile, lines[lines.Count - 1].date);
            AddFile(group, transcript, Path.Combine(dir, transcript), lines[lines.Count - 1].date);
        }

        /// <summary>
        /// The call history (CallHistory.storedata, or call_history.db of older systems) as CSV.
        /// </summary>
        void ExtractCalls()
        {
            if (m_stage > IdevStage.Calls) return;
            m_stage = IdevStage.Calls;
            Guard("calls", () =>
            {
                var data = new MemoryStream();
                data.Write(Encoding.UTF8.GetPreamble());
                var csv = new CsvAssembler(data);
                Action<string[]> row = fields =>
                {
                    csv.WriteStartRow();
                    foreach (string f in fields) csv.WriteField(f);
                    csv.WriteEndRow();
                };
                row(new string[] { "Date", "Number", "Name", "Duration (s)", "Direction", "Answered" });
                int count = 0;
                using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/CallHistoryDB/CallHistory.storedata"))
                {
                    if (db != null && HasTable(db, "ZCALLRECORD"))
                    {
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT ZDATE, ZADDRESS, ZNAME, ZDURATION, ZORIGINATED, ZANSWERED FROM ZCALLRECORD ORDER BY ZDATE";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    string address = r.IsDBNull(1) ? "" : (r.GetValue(1) is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Str(r, 1));
                                    row(new string[] { FromAppleTime(Num(r, 0)).ToString("u", CultureInfo.InvariantCulture), address, Str(r, 2), Num(r, 3).ToString("0", CultureInfo.InvariantCulture), Num(r, 4) != 0 ? "outgoing" : "incoming", Num(r, 5) != 0 ? "yes" : "no" });
                                    count++;
                                }
                        }
                    }
                }
                using (SqliteConnection db = OpenDatabase("WirelessDomain", "Library/CallHistory/call_history.db"))
                {
                    if (db != null && HasTable(db, "call"))
                    {
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT date, address, duration, flags FROM call ORDER BY date";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                {
                                    row(new string[] { DateTimeOffset.FromUnixTimeSeconds((long)Num(r, 0)).UtcDateTime.ToString("u", CultureInfo.InvariantCulture), Str(r, 1), null, Num(r, 2).ToString("0", CultureInfo.InvariantCulture), ((long)Num(r, 3) & 1) != 0 ? "outgoing" : "incoming", null });
                                    count++;
                                }
                        }
                    }
                }
                if (count == 0) return;
                string file = Path.Combine(OutputFolder("Calls"), "Call History.csv");
                File.WriteAllBytes(file, data.ToArray());
                AddFile("Calls", "Call History.csv", file, null);
            });
        }

        /// <summary>
        /// Safari bookmarks (Bookmarks.db) as one HTML page.
        /// </summary>
        void ExtractBookmarks()
        {
            if (m_stage > IdevStage.Bookmarks) return;
            m_stage = IdevStage.Bookmarks;
            Guard("bookmarks", () =>
            {
                using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/Safari/Bookmarks.db"))
                {
                    if (db == null || !HasTable(db, "bookmarks")) return;
                    var folders = new Dictionary<long, Tuple<long, string>>();
                    var marks = new List<Tuple<long, string, string>>();
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id, parent, type, title, url FROM bookmarks ORDER BY order_index";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                if (Num(r, 2) == 1) folders[r.GetInt64(0)] = Tuple.Create((long)Num(r, 1), Str(r, 3));
                                else if (!r.IsDBNull(4)) marks.Add(Tuple.Create((long)Num(r, 1), Str(r, 3), Str(r, 4)));
                            }
                    }
                    if (marks.Count == 0) return;
                    var html = new IdevBookmarkHtml(IdevTemplates.PathOf(m_builderPath, "bookmark", IdevTemplates.Bookmark));
                    foreach (var m in marks)
                    {
                        var path = new List<string>();
                        long parent = m.Item1;
                        for (int depth = 0; depth < 32 && folders.ContainsKey(parent); depth++)
                        {
                            if (!string.IsNullOrEmpty(folders[parent].Item2)) path.Insert(0, folders[parent].Item2);
                            parent = folders[parent].Item1;
                        }
                        html.StartBookmark();
                        html.AddName(string.IsNullOrEmpty(m.Item2) ? m.Item3 : m.Item2);
                        html.AddLink(m.Item3);
                        html.AddFolder(string.Join(" / ", path));
                        html.EndBookmark();
                    }
                    string file = Path.Combine(OutputFolder("Bookmarks"), "Safari Bookmarks.html");
                    html.SaveToFile(file);
                    AddFile("Bookmarks", "Safari Bookmarks.html", file, null);
                }
            });
        }

        /// <summary>
        /// Voice memos: the recordings, named by their labels in Recordings.db when it has them.
        /// </summary>
        void ExtractVoiceMemos()
        {
            if (m_stage > IdevStage.VoiceMemos) return;
            m_stage = IdevStage.VoiceMemos;
            Guard("voice memos", () =>
            {
                var labels = new Dictionary<string, Tuple<string, DateTime?>>();
                using (SqliteConnection db = OpenDatabase("MediaDomain", "Media/Recordings/Recordings.db"))
                {
                    if (db != null && HasTable(db, "ZRECORDING"))
                    {
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT ZPATH, ZCUSTOMLABEL, ZDATE FROM ZRECORDING";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    if (!r.IsDBNull(0)) labels[Path.GetFileName(Str(r, 0))] = Tuple.Create(Str(r, 1), r.IsDBNull(2) ? (DateTime?)null : FromAppleTime(Num(r, 2)));
                        }
                    }
                }
                // Newer systems keep the memos in the Voice Memos app's group container.
                const string group = "AppDomainGroup-group.com.apple.VoiceMemos.shared";
                using (SqliteConnection db = OpenDatabase(group, "Recordings/CloudRecordings.db"))
                {
                    if (db != null && HasTable(db, "ZCLOUDRECORDING"))
                    {
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = "SELECT ZPATH, ZCUSTOMLABEL, ZDATE FROM ZCLOUDRECORDING";
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    if (!r.IsDBNull(0)) labels[Path.GetFileName(Str(r, 0))] = Tuple.Create(Str(r, 1), r.IsDBNull(2) ? (DateTime?)null : FromAppleTime(Num(r, 2)));
                        }
                    }
                }
                foreach (ManifestEntry e in Entries(x => ((x.domain == "MediaDomain" && x.path.StartsWith("Media/Recordings/")) || (x.domain == group && x.path.StartsWith("Recordings/")))
                    && x.path.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase)))
                {
                    string name = Path.GetFileName(e.path);
                    Tuple<string, DateTime?> label;
                    DateTime? date = null;
                    if (labels.TryGetValue(name, out label))
                    {
                        if (!string.IsNullOrEmpty(label.Item1)) name = FileSafe(label.Item1) + ".m4a";
                        date = label.Item2;
                    }
                    AddFile("Voice Memos", name, LocalFile(e), date);
                }
            });
        }

        /// <summary>
        /// Voicemails: the recordings (ROWID.amr) named by sender and date from voicemail.db.
        /// </summary>
        void ExtractVoiceMails()
        {
            if (m_stage > IdevStage.VoiceMails) return;
            m_stage = IdevStage.VoiceMails;
            Guard("voicemail", () =>
            {
                using (SqliteConnection db = OpenDatabase("HomeDomain", "Library/Voicemail/voicemail.db"))
                {
                    if (db == null || !HasTable(db, "voicemail")) return;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ROWID, sender, date FROM voicemail ORDER BY date";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                string local = LocalFile(Find("HomeDomain", "Library/Voicemail/" + r.GetInt64(0) + ".amr"));
                                DateTime date = DateTimeOffset.FromUnixTimeSeconds((long)Num(r, 2)).UtcDateTime;
                                AddFile("Voicemail", FileSafe((Str(r, 1) ?? "Unknown") + " " + date.ToString("yyyy-MM-dd HH-mm")) + ".amr", local, date);
                            }
                    }
                }
            });
        }

        /// <summary>
        /// The photo library: each asset of Photos.sqlite under its original name and date.
        /// </summary>
        void ExtractPhotosLibrary()
        {
            if (m_stage > IdevStage.PhotosLibrary) return;
            m_stage = IdevStage.PhotosLibrary;
            Guard("photo library", () =>
            {
                using (SqliteConnection db = OpenDatabase("CameraRollDomain", "Media/PhotoData/Photos.sqlite"))
                {
                    if (db == null) return;
                    string table = HasTable(db, "ZASSET") ? "ZASSET" : HasTable(db, "ZGENERICASSET") ? "ZGENERICASSET" : null;
                    if (table == null) return;
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ZDIRECTORY, ZFILENAME, ZDATECREATED, ZTRASHEDSTATE FROM " + table;
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                                string local = LocalFile(Find("CameraRollDomain", "Media/" + Str(r, 0) + "/" + Str(r, 1)));
                                string folder = Num(r, 3) != 0 ? Path.Combine("Photos", "Recently Deleted") : "Photos";
                                AddFile(folder, Str(r, 1), local, r.IsDBNull(2) ? null : FromAppleTime(Num(r, 2)));
                            }
                    }
                }
            });
        }

        /// <summary>
        /// Wallet passes (pass.json of each pass) as one HTML page.
        /// </summary>
        void ExtractWallet()
        {
            if (m_stage > IdevStage.Wallet) return;
            m_stage = IdevStage.Wallet;
            Guard("wallet", () =>
            {
                var passes = Entries(x => x.domain == "HomeDomain" && x.path.StartsWith("Library/Passes/Cards/") && x.path.EndsWith("/pass.json")).ToList();
                if (passes.Count == 0) return;
                string dir = OutputFolder("Wallet");
                var html = new IdevWalletHtml(IdevTemplates.PathOf(m_builderPath, "wallet", IdevTemplates.Wallet));
                foreach (ManifestEntry e in passes)
                {
                    string local = LocalFile(e);
                    if (local == null) continue;
                    var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(local));
                    html.StartCard();
                    string cardDir = e.path.Substring(0, e.path.Length - "pass.json".Length);
                    string logo = LocalFile(Find("HomeDomain", cardDir + "logo.png"));
                    string logoName = null;
                    if (logo != null)
                    {
                        logoName = EnsureUniqueStemInDirectory("logo", dir) + ".png";
                        File.Copy(logo, Path.Combine(dir, logoName), true);
                        AddFile("Wallet", logoName, Path.Combine(dir, logoName), null);
                    }
                    // Set for every card, so a card without a logo does not show the last one.
                    html.AddLogo(logoName);
                    foreach (string key in new[] { "organizationName", "description", "serialNumber" })
                        if (json[key] != null) html.AddField(key, json[key].ToString());
                    foreach (var style in json.Properties().Where(p => p.Value is Newtonsoft.Json.Linq.JObject))
                        foreach (string fields in new[] { "headerFields", "primaryFields", "secondaryFields", "auxiliaryFields", "backFields" })
                            if (style.Value[fields] is Newtonsoft.Json.Linq.JArray list)
                                foreach (var f in list)
                                    html.AddField((string)f["label"] ?? (string)f["key"] ?? "", f["value"]?.ToString() ?? "");
                    html.EndCard();
                }
                string file = Path.Combine(dir, "Wallet.html");
                html.SaveToFile(file);
                AddFile("Wallet", "Wallet.html", file, null);
            });
        }

        /// <summary>
        /// Journal entries (the Journal app's store), one HTML page each.
        /// </summary>
        void ExtractJournal()
        {
            if (m_stage > IdevStage.Journal) return;
            m_stage = IdevStage.Journal;
            Guard("journal", () =>
            {
                ManifestEntry store = Entries(x => x.domain.StartsWith("AppDomainGroup-group.com.apple.journal") && x.path.EndsWith(".sqlite")).FirstOrDefault();
                if (store == null) return;
                using (SqliteConnection db = OpenDatabase(store.domain, store.path))
                {
                    if (db == null || !HasTable(db, "ZJOURNALENTRYMO")) return;
                    bool hasTitle = HasColumn(db, "ZJOURNALENTRYMO", "ZTITLE");
                    bool hasText = HasColumn(db, "ZJOURNALENTRYMO", "ZTEXT");
                    bool hasDate = HasColumn(db, "ZJOURNALENTRYMO", "ZENTRYDATE");
                    if (!hasText) return;
                    string dir = OutputFolder("Journal");
                    string tpl = Path.Combine(dir, "..", "template-journal.html");
                    File.WriteAllText(tpl, "<html><head><meta charset=\"utf-8\"/><title>Journal</title></head><body><div dd-id=\"timestamp\"></div><h1><span dd-id=\"title-part\"></span></h1><p><span dd-id=\"content\"></span></p></body></html>");
                    using (var cmd = db.CreateCommand())
                    {
                        cmd.CommandText = "SELECT " + (hasTitle ? "ZTITLE" : "NULL") + ", ZTEXT, " + (hasDate ? "ZENTRYDATE" : "NULL") + " FROM ZJOURNALENTRYMO";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                var html = new IdevJournalHtml(tpl);
                                DateTime? date = r.IsDBNull(2) ? null : FromAppleTime(Num(r, 2));
                                html.AddTimestamp(date.HasValue ? date.Value.ToLocalTime().ToString("g") : "");
                                html.AddTitle(Str(r, 0) ?? "");
                                html.AddContent(Str(r, 1) ?? "");
                                string stem = EnsureUniqueStemInDirectory(FileSafe(Str(r, 0) ?? (date.HasValue ? date.Value.ToString("yyyy-MM-dd") : "Entry")), dir);
                                string file = Path.Combine(dir, stem + ".html");
                                html.SaveToFile(file);
                                AddFile("Journal", stem + ".html", file, date);
                            }
                    }
                }
            });
        }
    }
}
