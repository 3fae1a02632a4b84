using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using NortaRo;
using Xunit;

// iPhone backup: a backup folder in the usual backup place, found by the disk list,
// scanned with the normal Scan, and its chats and contacts recovered as the exported pages.
[Collection("DisksEnumerator.selected")]
public class IosBackupTests : IDisposable
{
    readonly string backups = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Apple", "MobileSync", "Backup");
    readonly string made;
    readonly string udid = "ddtest" + Guid.NewGuid().ToString("N");
    readonly string output = Path.Combine(Path.GetTempPath(), "ios-out-" + Guid.NewGuid().ToString("N"));
    // The scan's workspace (IdevModule.Initialize's default) gets a folder per scan.
    readonly string workspace = Path.Combine(Path.GetTempPath(), "NortaRo-iOS");
    readonly string[] workspaceBefore;

    public IosBackupTests()
    {
        // The highest folder of the backup place that is not there yet goes again at the end.
        string dir = backups;
        while (!Directory.Exists(Path.GetDirectoryName(dir)))
            dir = Path.GetDirectoryName(dir)!;
        made = Directory.Exists(backups) ? Path.Combine(backups, udid) : dir;
        workspaceBefore = Directory.Exists(workspace) ? Directory.GetDirectories(workspace) : Array.Empty<string>();
    }

    public void Dispose()
    {
        foreach (var d in DisksEnumerator.shared.disks().Where(d => d.DevicePath?.Contains(udid) == true))
            DisksEnumerator.shared.DetachDisk(d);
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(made)) Directory.Delete(made, true);
        if (Directory.Exists(output)) Directory.Delete(output, true);
        if (Directory.Exists(workspace))
            foreach (string d in Directory.GetDirectories(workspace).Except(workspaceBefore))
                Directory.Delete(d, true);
    }

    static void Sql(SqliteConnection db, string sql, params object[] values)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), values[i]);
        cmd.ExecuteNonQuery();
    }

    static SqliteConnection Db(string path)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        return db;
    }

    public enum Manifest { None, Db, Mbdb }

    // Info.plist, Manifest.plist and the manifest (Manifest.db, or Manifest.mbdb of iOS 9 and
    // older) mapping sms.db and AddressBook.sqlitedb, stored under their file IDs (SHA-1 of
    // "domain-path"). An encrypted backup gets a keybag whose class key no password opens.
    string MakeBackup(Manifest kind, bool encrypted = false)
    {
        string path = Path.Combine(backups, udid);
        Directory.CreateDirectory(path);
        var info = new NSDictionary { { "Display Name", "Test iPhone" }, { "Target Identifier", udid }, { "Product Version", "17.1" } };
        PropertyListParser.SaveAsXml(info, new FileInfo(Path.Combine(path, "Info.plist")));
        var plist = new NSDictionary { { "IsEncrypted", encrypted } };
        if (encrypted)
            plist["BackupKeyBag"] = new NSData(Tlv("VERS", 3).Concat(Tlv("UUID", new byte[16])).Concat(Tlv("SALT", new byte[20])).Concat(Tlv("ITER", 1))
                .Concat(Tlv("UUID", new byte[16])).Concat(Tlv("CLAS", 1)).Concat(Tlv("WRAP", 2)).Concat(Tlv("WPKY", RandomNumberGenerator.GetBytes(40))).ToArray());
        PropertyListParser.SaveAsXml(plist, new FileInfo(Path.Combine(path, "Manifest.plist")));
        if (kind == Manifest.None) return path;

        using var manifest = kind == Manifest.Db ? Db(Path.Combine(path, "Manifest.db")) : null;
        if (manifest != null)
            Sql(manifest, "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)");
        var mbdb = new List<(string domain, string relative, string file)>();
        string Stored(string domain, string relative)
        {
            string id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + relative))).ToLowerInvariant();
            if (manifest == null)
            {
                mbdb.Add((domain, relative, Path.Combine(path, id)));
                return Path.Combine(path, id);
            }
            Sql(manifest, "INSERT INTO Files VALUES ($1, $2, $3, 1, NULL)", id, domain, relative);
            Directory.CreateDirectory(Path.Combine(path, id[..2]));
            return Path.Combine(path, id[..2], id);
        }

        using (var sms = Db(Stored("HomeDomain", "Library/SMS/sms.db")))
        {
            Sql(sms, "CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, chat_identifier TEXT, display_name TEXT)");
            Sql(sms, "CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT)");
            Sql(sms, "CREATE TABLE message (ROWID INTEGER PRIMARY KEY, text TEXT, date INTEGER, is_from_me INTEGER, handle_id INTEGER)");
            Sql(sms, "CREATE TABLE chat_message_join (chat_id INTEGER, message_id INTEGER)");
            Sql(sms, "INSERT INTO chat VALUES (1, $1, '')", "+15550001");
            Sql(sms, "INSERT INTO handle VALUES (1, $1)", "+15550001");
            // Dates in nanoseconds since 2001, as newer systems keep them.
            Sql(sms, "INSERT INTO message VALUES (1, $1, 700000000000000000, 0, 1)", "Lunch at noon?");
            Sql(sms, "INSERT INTO message VALUES (2, $1, 700000060000000000, 1, 0)", "Yes, see you there");
            Sql(sms, "INSERT INTO chat_message_join VALUES (1, 1), (1, 2)");
        }
        using (var book = Db(Stored("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb")))
        {
            Sql(book, "CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY, Prefix TEXT, First TEXT, Middle TEXT, Last TEXT, Suffix TEXT, Organization TEXT, Department TEXT, JobTitle TEXT, Nickname TEXT)");
            Sql(book, "CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id INTEGER, property INTEGER, identifier INTEGER, label INTEGER, value TEXT)");
            Sql(book, "CREATE TABLE ABMultiValueLabel (ROWID INTEGER PRIMARY KEY, value TEXT)");
            Sql(book, "INSERT INTO ABPerson (ROWID, First, Last) VALUES (1, $1, $2)", "Alice", "Cooper");
            Sql(book, "INSERT INTO ABPerson (ROWID, First, Last, Organization) VALUES (2, $1, $2, $3)", "Bob", "Stone", "Quarry Ltd");
            Sql(book, "INSERT INTO ABMultiValueLabel VALUES (1, $1)", "_$!<Mobile>!$_");
            Sql(book, "INSERT INTO ABMultiValue VALUES (1, 1, 3, 0, 1, $1)", "+15550001");
            Sql(book, "INSERT INTO ABMultiValue VALUES (2, 2, 4, 0, NULL, $1)", "bob@example.com");
        }
        if (manifest == null)
        {
            // Per file: domain, path, link target, hash, key, mode, inode, uid, gid, three
            // times, size, protection class, property count; numbers big-endian.
            var b = new List<byte>(Encoding.ASCII.GetBytes("mbdb\x05\x00"));
            void Num(long v, int n) { for (int i = n - 1; i >= 0; i--) b.Add((byte)(v >> (8 * i))); }
            void Str(string t) { if (t == null) Num(0xFFFF, 2); else { Num(Encoding.UTF8.GetByteCount(t), 2); b.AddRange(Encoding.UTF8.GetBytes(t)); } }
            foreach (var (domain, relative, file) in mbdb)
            {
                Str(domain); Str(relative); Str(null); Str(null); Str(null);
                Num(0x81A4, 2); Num(1, 8); Num(501, 4); Num(501, 4); Num(700000000, 4); Num(700000000, 4); Num(700000000, 4);
                Num(new FileInfo(file).Length, 8); Num(0, 1); Num(0, 1);
            }
            File.WriteAllBytes(Path.Combine(path, "Manifest.mbdb"), b.ToArray());
        }
        return path;
    }

    // A keybag entry: tag, big-endian length, value.
    static byte[] Tlv(string tag, int value) => Tlv(tag, BitConverter.GetBytes(value).Reverse().ToArray());

    static byte[] Tlv(string tag, byte[] value) =>
        Encoding.ASCII.GetBytes(tag).Concat(BitConverter.GetBytes(value.Length).Reverse()).Concat(value).ToArray();

    static DiskInfo Listed(string path)
    {
        DisksEnumerator.shared.startWatch();
        return DisksEnumerator.shared.disks().FirstOrDefault(d => d.DevicePath == path);
    }

    // As the scan screen does: the selected source, Scanner.beginScan, the answer on the worker.
    static string Scan(DiskInfo disk)
    {
        DisksEnumerator.shared.selected = disk;
        string result = "no answer";
        using var done = new ManualResetEventSlim();
        Scanner.shared.beginScan(ScanType.QuickScan, null, error => { result = error; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        return result;
    }

    AbstractFSObject[] Found(string folder)
    {
        var f = SessionManager.shared.getFolderFor(folder);
        Assert.NotNull(f);
        return Enumerable.Range(0, (int)f.childrenCount).Select(i => f.childAtIndex(i)).ToArray();
    }

    string Recover(AbstractFSObject item)
    {
        SessionManager.shared.SetMark(new[] { item }, true);
        string result = "no answer";
        using var done = new ManualResetEventSlim();
        SessionManager.shared.recoverFiles(output, null, error => { result = error; done.Set(); });
        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Null(result);
        string[] files = Directory.GetFiles(output, item.name, SearchOption.AllDirectories);
        Assert.Single(files);
        return File.ReadAllText(files[0]);
    }

    [Fact]
    public void BackupIsFoundScannedAndItsChatsAndContactsExported()
    {
        string path = MakeBackup(Manifest.Db);
        DiskInfo disk = Listed(path);
        Assert.NotNull(disk);
        Assert.Equal(DiskType.DTIOSBackup, disk.diskType);
        Assert.Equal("Test iPhone", disk.label);
        // Offered the quick scan, though it has no size.
        Assert.Equal(new[] { ScanType.QuickScan }, disk.availableScanMethods());

        Assert.Null(Scan(disk));

        AbstractFSObject[] chats = Found("\\Messages");
        string chat = Recover(chats.Single(f => f.name == "+15550001.html"));
        Assert.Contains("Lunch at noon?", chat);
        Assert.Contains("Yes, see you there", chat);
        Assert.Contains("+15550001", chat);

        AbstractFSObject[] contacts = Found("\\Contacts");
        string alice = Recover(contacts.Single(f => f.name == "Alice Cooper.html"));
        Assert.Contains("+15550001", alice);
        string all = Recover(contacts.Single(f => f.name == "All Contacts.vcf"));
        Assert.Contains("FN:Alice Cooper\r\n", all);
        Assert.Contains("TEL;TYPE=Mobile:+15550001\r\n", all);
        Assert.Contains("FN:Bob Stone\r\n", all);
        Assert.Contains("ORG:Quarry Ltd;\r\n", all);
        Assert.Contains("EMAIL;TYPE=internet:bob@example.com\r\n", all);
    }

    [Fact]
    public void BackupWithoutManifestIsNotListedAndOneThatLostItFailsItsScan()
    {
        string path = MakeBackup(Manifest.None);
        Assert.Null(Listed(path));

        Directory.Delete(path, true);
        path = MakeBackup(Manifest.Db);
        DiskInfo disk = Listed(path);
        Assert.NotNull(disk);
        SqliteConnection.ClearAllPools();
        File.Delete(Path.Combine(path, "Manifest.db"));
        Assert.Equal("Error: iOS scan exception, code NoManifest.", Scan(disk));
    }

    [Fact]
    public void OlderBackupIsReadThroughManifestMbdb()
    {
        DiskInfo disk = Listed(MakeBackup(Manifest.Mbdb));
        Assert.NotNull(disk);
        Assert.Null(Scan(disk));
        Assert.Contains("Lunch at noon?", Recover(Found("\\Messages").Single(f => f.name == "+15550001.html")));
    }

    [Fact]
    public void EncryptedBackupAsksForItsPasswordUntilTheUserGivesUp()
    {
        DiskInfo disk = Listed(MakeBackup(Manifest.Db, encrypted: true));
        Assert.NotNull(disk);
        // No one to ask: the scan stops at the lock.
        Assert.Equal("Error: the backup is encrypted", Scan(disk));

        var titles = new List<string>();
        Scanner.shared.askPassword = (title, text, buttons) => { titles.Add(title); return titles.Count == 1 ? "not-the-password" : null; };
        try
        {
            Assert.Equal("Error: wrong backup password", Scan(disk));
        }
        finally
        {
            Scanner.shared.askPassword = null;
        }
        // Asked again after the wrong password, with the retry title.
        Assert.Equal(2, titles.Count);
        Assert.NotEqual(titles[0], titles[1]);
    }
}
