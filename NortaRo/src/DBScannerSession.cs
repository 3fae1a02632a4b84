using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;

namespace NortaRo
{
    /// <summary>
    /// The results of one scan kept in a SQLite database: one row per found file, and the
    /// session's description (disk, scan type, statistics) as a property list. While the scan runs
    /// the database is a working file in the temporary folder; saving a session copies it to the
    /// session file (".ddscan"), and loading one works on a copy of that file.
    /// </summary>
    internal class SessionDatabase : IDisposable
    {
        private SqliteConnection connection;
        private SqliteTransaction pending;
        private int pendingRows;
        internal readonly string path;
        private readonly bool ownsFile;
        private readonly object dbLock = new object();

        private SessionDatabase(string file, bool temporary)
        {
            path = file;
            ownsFile = temporary;
            connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = file,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString());
            connection.Open();
            exec("PRAGMA journal_mode=MEMORY");
            exec("PRAGMA synchronous=OFF");
            exec("CREATE TABLE IF NOT EXISTS info (key TEXT PRIMARY KEY, value BLOB)");
            exec("CREATE TABLE IF NOT EXISTS files (id INTEGER PRIMARY KEY, name TEXT NOT NULL, size INTEGER, category INTEGER, " +
                 "deletedState INTEGER, mark INTEGER, recovered INTEGER, date REAL, place BLOB, attributes BLOB, cookie INTEGER)");
        }

        /// <summary>
        /// A new, empty working database in the temporary folder.
        /// </summary>
        internal static SessionDatabase createTemporary()
        {
            string file = Path.Combine(Path.GetTempPath(), "nortaro-" + Guid.NewGuid().ToString("N") + ".ddscan");
            return new SessionDatabase(file, true);
        }

        /// <summary>
        /// A working copy of a saved session file.
        /// </summary>
        internal static SessionDatabase openCopyOf(string sessionFile)
        {
            string file = Path.Combine(Path.GetTempPath(), "nortaro-" + Guid.NewGuid().ToString("N") + ".ddscan");
            File.Copy(sessionFile, file, true);
            try
            {
                return new SessionDatabase(file, true);
            }
            catch (Exception)
            {
                // A file that is no session database leaves no working copy behind.
                try { File.Delete(file); } catch (Exception) { }
                throw;
            }
        }

        /// <summary>
        /// Opens a session file as it is, to read its description.
        /// </summary>
        internal static SessionDatabase openReadOnly(string sessionFile)
        {
            return new SessionDatabase(sessionFile, false);
        }

        private void exec(string sql)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private SqliteCommand command(string sql)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = pending;
            return cmd;
        }

        private void beginBatch()
        {
            if (pending == null)
                pending = connection.BeginTransaction();
        }

        /// <summary>
        /// Writes the rows added since the last flush.
        /// </summary>
        internal void flush()
        {
            lock (dbLock)
            {
                if (pending != null)
                {
                    pending.Commit();
                    pending.Dispose();
                    pending = null;
                    pendingRows = 0;
                }
            }
        }

        internal void setInfo(string key, NSObject value)
        {
            lock (dbLock)
            {
                if (connection == null)
                    return;
                using var cmd = command("INSERT OR REPLACE INTO info (key, value) VALUES ($k, $v)");
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", BinaryPropertyListWriter.WriteToArray(value));
                cmd.ExecuteNonQuery();
            }
        }

        internal NSObject getInfo(string key)
        {
            lock (dbLock)
            {
                if (connection == null)
                    return null;
                using var cmd = command("SELECT value FROM info WHERE key = $k");
                cmd.Parameters.AddWithValue("$k", key);
                var v = cmd.ExecuteScalar() as byte[];
                return v == null ? null : PropertyListParser.Parse(v);
            }
        }

        internal void insert(AbstractFile file)
        {
            lock (dbLock)
            {
                if (connection == null)
                    return;
                beginBatch();
                using var cmd = command("INSERT INTO files (name, size, category, deletedState, mark, recovered, date, place, attributes, cookie) " +
                                        "VALUES ($n, $s, $c, $d, $m, $r, $t, $p, $a, $k)");
                cmd.Parameters.AddWithValue("$n", file._fileName ?? "");
                cmd.Parameters.AddWithValue("$s", (long)file.size);
                cmd.Parameters.AddWithValue("$c", (int)file.fileCategory);
                cmd.Parameters.AddWithValue("$d", (int)file._deletedState);
                cmd.Parameters.AddWithValue("$m", file._mark ? 1 : 0);
                cmd.Parameters.AddWithValue("$r", file._recovered ? 1 : 0);
                cmd.Parameters.AddWithValue("$t", file._date is DateTime dt ? (dt.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds : DBNull.Value);
                cmd.Parameters.AddWithValue("$p", file.filePlace != null ? BinaryPropertyListWriter.WriteToArray(file.filePlace.encode()) : DBNull.Value);
                cmd.Parameters.AddWithValue("$a", file.attributes != null && file.attributes.Count > 0 ? encodeAttributes(file.attributes) : DBNull.Value);
                cmd.Parameters.AddWithValue("$k", (int)file.restorerCookie);
                cmd.ExecuteNonQuery();
                using (var id = command("SELECT last_insert_rowid()"))
                {
                    long row = (long)id.ExecuteScalar();
                    if (file is DDFile dd)
                        dd.dbRow = row;
                }
                if (++pendingRows >= 5000)
                {
                    pending.Commit();
                    pending.Dispose();
                    pending = null;
                    pendingRows = 0;
                }
            }
        }

        /// <summary>
        /// The attributes that a property list can hold; native data kept beside a file (wrappers
        /// of the file system's records) stays in memory only.
        /// </summary>
        private static object encodeAttributes(NSDictionary attributes)
        {
            var copy = new NSDictionary();
            foreach (var kv in attributes)
            {
                var t = kv.Value.GetType();
                if (t.Namespace == typeof(NSDictionary).Namespace)
                    copy[kv.Key] = kv.Value;
            }
            if (copy.Count == 0)
                return DBNull.Value;
            return BinaryPropertyListWriter.WriteToArray(copy);
        }

        internal void updateField(DDFile file, DBFileField field, int value)
        {
            if (file.dbRow == 0)
                return;
            string column;
            switch (field)
            {
                case DBFileField.DBFileMark: column = "mark"; break;
                case DBFileField.DBFileRecovered: column = "recovered"; break;
                case DBFileField.DBFileDeletedState: column = "deletedState"; break;
                default: return;
            }
            lock (dbLock)
            {
                if (connection == null)
                    return;
                // Changes are written in batches, like new rows; flush (and saving) commits them.
                beginBatch();
                using var cmd = command("UPDATE files SET " + column + " = $v WHERE id = $id");
                cmd.Parameters.AddWithValue("$v", value);
                cmd.Parameters.AddWithValue("$id", file.dbRow);
                cmd.ExecuteNonQuery();
                if (++pendingRows >= 5000)
                {
                    pending.Commit();
                    pending.Dispose();
                    pending = null;
                    pendingRows = 0;
                }
            }
        }

        /// <summary>
        /// Every stored file, in the order they were found. progress gets the count read so far and
        /// may stop the reading by returning false.
        /// </summary>
        internal List<AbstractFSObject> readFiles(Func<long, long, bool> progress)
        {
            var list = new List<AbstractFSObject>();
            lock (dbLock)
            {
                if (connection == null)
                    return list;
                long total;
                using (var cnt = command("SELECT COUNT(*) FROM files"))
                    total = (long)cnt.ExecuteScalar();
                using var cmd = command("SELECT id, name, size, category, deletedState, mark, recovered, date, place, attributes, cookie FROM files ORDER BY id");
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var f = new DDFile();
                    f.dbRow = r.GetInt64(0);
                    f._fileName = r.GetString(1);
                    f.size = (ulong)r.GetInt64(2);
                    f.fileCategory = (byte)r.GetInt32(3);
                    f._deletedState = (ushort)r.GetInt32(4);
                    f._mark = r.GetInt32(5) != 0;
                    f._recovered = r.GetInt32(6) != 0;
                    if (!r.IsDBNull(7))
                        f._date = DateTime.UnixEpoch.AddSeconds(r.GetDouble(7));
                    if (!r.IsDBNull(8))
                        f.filePlace = AbstractFilePlace.decode(PropertyListParser.Parse((byte[])r.GetValue(8)) as NSArray);
                    if (!r.IsDBNull(9))
                        f.attributes = PropertyListParser.Parse((byte[])r.GetValue(9)) as NSDictionary;
                    if (!r.IsDBNull(10))
                        f.restorerCookie = (byte)r.GetInt32(10);
                    list.Add(f);
                    if (progress != null && (list.Count & 4095) == 0 && !progress(list.Count, total))
                        break;
                }
            }
            return list;
        }

        /// <summary>
        /// Writes the whole database into file (replacing it).
        /// </summary>
        internal void saveTo(string file)
        {
            flush();
            lock (dbLock)
            {
                if (File.Exists(file))
                    File.Delete(file);
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "VACUUM INTO $f";
                cmd.Parameters.AddWithValue("$f", file);
                cmd.ExecuteNonQuery();
            }
        }

        public void Close()
        {
            lock (dbLock)
            {
                if (connection == null)
                    return;
                try
                {
                    if (pending != null)
                    {
                        pending.Commit();
                        pending.Dispose();
                        pending = null;
                    }
                }
                catch (Exception) { }
                connection.Close();
                connection.Dispose();
                connection = null;
                if (ownsFile)
                {
                    try { File.Delete(path); } catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    /// <summary>
    /// The results of the current scan: the found files in their trees (ScannerRezult) and in the
    /// session database, the per-extension counts, and what the recovery-chance rating needs.
    /// </summary>
    internal class DBScannerSession : ScannerRezult
    {
        /// <summary>
        /// How many files of each extension (lower case, no dot) the session holds.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, ulong> _extCount = new ConcurrentDictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);

        internal SessionDatabase database;

        internal ulong badBlocksCount;

        /// <summary>The scan rates the found files' recovery chances.</summary>
        internal bool isCalculateRecoveryChances;

        /// <summary>The rating is running now.</summary>
        internal bool calculateRecoveryChancesNow;

        /// <summary>The sector size of the scanned source.</summary>
        internal int sectorSize = 512;

        /// <summary>The file the session was last saved to or loaded from.</summary>
        internal string _saveFileName;

        /// <summary>The scan's own parameters (GPR: camera type, cluster size and start).</summary>
        internal NSDictionary scanParameters;

        /// <summary>The deep scan's state when it stopped before the end, to go on from there.</summary>
        internal NSDictionary deepScanState;

        internal DBScannerSession()
        {
            database = SessionDatabase.createTemporary();
            // The files of a lost partition found again: in the lost-partition folder, the deleted
            // ones in its deleted folder.
            categoryPrefixes[FileCategory.@virtual] = "\\" + L_lostPart;
            categoryPrefixes[FileCategory.virtualU] = "\\" + L_lostPart + " - " + L_FC_Deleted.TrimStart('\\');
            // A category with no folder of its own keeps its name as it is.
            for (int c = 0; c <= byte.MaxValue; c++)
                if (!categoryPrefixes.ContainsKey(c))
                    categoryPrefixes[c] = "";
            recreateStructured();
            _extCount.Clear();
            foreach (FileGroupType g in new[] { FileGroupType.AllFiles, FileGroupType.Pictures, FileGroupType.Video,
                         FileGroupType.Audio, FileGroupType.Documents, FileGroupType.Archives, FileGroupType.Other,
                         FileGroupType.Encrypted, FileGroupType.bad, FileGroupType.Unknown })
                _fileGroupCntInfo[g] = 0;
        }

        internal override string saveFileName => _saveFileName;

        /// <summary>
        /// A filter changed since the trees were built with the filters.
        /// </summary>
        internal override bool isFilterChanged => SessionManager.shared.filtersChanged();

        /// <summary>
        /// The media categories (7, 8, 9, 11, 12 and 19 to 22) are the camera files' own in a
        /// camera-recovery session, which files by camera folder; they get no category folder.
        /// </summary>
        internal void useCameraCategories()
        {
            foreach (int c in new[] { 7, 8, 9, 11, 12, 19, 20, 21, 22 })
                categoryPrefixes[c] = "";
        }

        /// <summary>
        /// The type group of a file name's extension (Other when it is in none of the lists).
        /// </summary>
        internal static FileGroupType groupForExt(string ext)
        {
            if (string.IsNullOrEmpty(ext))
                return FileGroupType.Other;
            if (SessionManager._EXT_PICTURE.Contains(ext)) return FileGroupType.Pictures;
            if (SessionManager._EXT_SOUND.Contains(ext)) return FileGroupType.Audio;
            if (SessionManager._EXT_VIDEO.Contains(ext)) return FileGroupType.Video;
            if (SessionManager._EXT_ARCH.Contains(ext)) return FileGroupType.Archives;
            if (SessionManager._EXT_TEXT.Contains(ext)) return FileGroupType.Documents;
            return FileGroupType.Other;
        }

        /// <summary>
        /// A file name's extension in lower case, without the dot ("" when it has none).
        /// </summary>
        internal static string extOf(string fileName)
        {
            string e = GlobalMembers.getFileExtension(fileName);
            if (string.IsNullOrEmpty(e) || e.Length < 2)
                return "";
            return e.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Counts a file in its extension and type group.
        /// </summary>
        internal void countFile(AbstractFile file)
        {
            string ext = extOf(file._fileName);
            if (ext.Length > 0)
                _extCount.AddOrUpdate(ext, 1, (k, v) => v + 1);
            _fileGroupCntInfo.AddOrUpdate(FileGroupType.AllFiles, 1, (k, v) => v + 1);
            _fileGroupCntInfo.AddOrUpdate(groupForExt(ext), 1, (k, v) => v + 1);
            if (SessionManager._EXT_ENCRYPTED.Contains(ext))
                _fileGroupCntInfo.AddOrUpdate(FileGroupType.Encrypted, 1, (k, v) => v + 1);
        }

        /// <summary>
        /// Takes found files into the session: each is stored in the database, counted, added to
        /// the list of all files, and, when it passes the current filters, to the folder tree (the
        /// folder its path names, created on demand) and to the plain list.
        /// </summary>
        internal void _makeFolderLikeList(List<AbstractFSObject> list)
        {
            if (list == null || list.Count == 0)
                return;
            var sm = SessionManager.shared;
            lock (sm.sessionLock)
            {
                foreach (AbstractFSObject o in list)
                {
                    if (!(o is AbstractFile file))
                        continue;
                    database?.insert(file);
                    countFile(file);
                    _rawFiles.addObject(file);
                    if (sm.passesFilters(file))
                        addToTrees(file);
                }
                saveRequired = true;
            }
            database?.flush();
            sm.filesChanged(false);
        }

        /// <summary>
        /// Puts a file into the folder tree and the plain list.
        /// </summary>
        internal void addToTrees(AbstractFile file)
        {
            string full = file.fileName;
            string dir = GlobalMembers.getFilePath(full);
            if (string.IsNullOrEmpty(dir))
                dir = "\\";
            else if (SessionManager.ignoreDirStructure && dir.Length > 1)
            {
                // Without the folder structure a file lies straight in its top folder (its
                // category).
                int second = dir.IndexOf('\\', 1);
                if (second > 0)
                    dir = dir.Substring(0, second);
            }
            AbstractFolder folder = getFolderFor(dir, true) ?? _structuredFiles;
            file.parent = folder;
            folder.addObject(file);
            _plainFiles.addObject(file);
        }

        /// <summary>
        /// Reads the description of a saved session (its disk, scan type, file count and size,
        /// date...) without loading its files; null when the file is not a session.
        /// </summary>
        internal static NSDictionary sessionStatictics(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            try
            {
                using var db = SessionDatabase.openReadOnly(path);
                return db.getInfo("statistics") as NSDictionary;
            }
            catch (Exception ex)
            {
                Logger.Trace("{0}", "session statistics of " + path + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The session's description, as sessionStatictics reads it back.
        /// </summary>
        internal NSDictionary makeStatistics(long lostPartitions)
        {
            var res = new NSDictionary();
            res[SessionManager.SessionStatDiskUIDKey] = NSObject.Wrap(diskUID ?? "");
            res[SessionManager.SessionStatScanTypeKey] = NSObject.Wrap(scanType);
            res[SessionManager.SessionStatFilesKey] = NSObject.Wrap((long)_rawFiles._count);
            res[SessionManager.SessionStatSizeKey] = NSObject.Wrap((long)_rawFiles._rawSize);
            res[SessionManager.SessionStatCompletedKey] = NSObject.Wrap(completed);
            res[SessionManager.SessionStatLostKey] = NSObject.Wrap(lostPartitions);
            res[SessionManager.SessionStatDiskNameKey] = NSObject.Wrap(string.IsNullOrEmpty(diskName) ? Localizer.LocalizeString("msg0059") : diskName);
            res[SessionManager.SessionStatDiskTypeKey] = NSObject.Wrap((int)diskType);
            res[SessionManager.SessionStatIsCancelledKey] = NSObject.Wrap(isCancelled);
            res[SessionManager.SessionStatDateKey] = NSObject.Wrap(DateTime.Now);
            return res;
        }

        /// <summary>
        /// The session's own state: where its disk lies and how far the scan got.
        /// </summary>
        internal NSDictionary encodeSession()
        {
            var d = new NSDictionary();
            d["diskUID"] = NSObject.Wrap(diskUID ?? "");
            d["diskName"] = NSObject.Wrap(diskName ?? "");
            d["diskType"] = NSObject.Wrap((int)diskType);
            d["scanType"] = NSObject.Wrap(scanType);
            d["partOffset"] = NSObject.Wrap((long)partOffset);
            d["partSize"] = NSObject.Wrap((long)partSize);
            d["completed"] = NSObject.Wrap(completed);
            d["isCancelled"] = NSObject.Wrap(isCancelled);
            d["elapsedTime"] = NSObject.Wrap(elapsedTime);
            d["bytesScanned"] = NSObject.Wrap(bytesScanned);
            d["badBlocksCount"] = NSObject.Wrap((long)badBlocksCount);
            d["isCalculateRecoveryChances"] = NSObject.Wrap(isCalculateRecoveryChances);
            d["sectorSize"] = NSObject.Wrap(sectorSize);
            var parts = new NSArray();
            foreach (ulong p in virtualPartitions)
                parts.Add(NSObject.Wrap((long)p));
            d["virtualPartitions"] = parts;
            if (scanParameters != null)
                d["scanParameters"] = scanParameters;
            NSDictionary deep = deepScanner != null && !completed ? deepScanner.encodeToDictionary() : deepScanState;
            if (deep != null)
                d["deepScanner"] = deep;
            // The restorers the session's scans registered (cookies 1 to currentCookie), each
            // with its class, so loading registers them again for the files that carry them.
            d["currentCookie"] = NSObject.Wrap(currentCookie);
            var restorers = new NSDictionary();
            for (int c = 1; c <= currentCookie; c++)
            {
                AbstractRestorer r = AbstractRestorer.registered((byte)c);
                if (r == null)
                    continue;
                NSDictionary rd = r.encodeToDictionary();
                rd["class"] = NSObject.Wrap(r.GetType().FullName);
                restorers[c.ToString()] = rd;
            }
            d["restorers"] = restorers;
            return d;
        }

        internal void initSession(NSDictionary d)
        {
            if (d == null)
                return;
            NSObject o;
            if (d.TryGetValue("diskUID", out o)) diskUID = o.ToString();
            if (d.TryGetValue("diskName", out o)) diskName = o.ToString();
            if (d.TryGetValue("diskType", out o)) diskType = (DiskType)((NSNumber)o).ToInt();
            if (d.TryGetValue("scanType", out o)) scanType = ((NSNumber)o).ToInt();
            if (scanType == Scanner.sessionScanType(ScanType.stGPRScan))
                useCameraCategories();
            if (d.TryGetValue("partOffset", out o)) partOffset = (ulong)((NSNumber)o).ToLong();
            if (d.TryGetValue("partSize", out o)) partSize = (ulong)((NSNumber)o).ToLong();
            if (d.TryGetValue("completed", out o)) completed = ((NSNumber)o).ToBool();
            if (d.TryGetValue("isCancelled", out o)) isCancelled = ((NSNumber)o).ToBool();
            if (d.TryGetValue("elapsedTime", out o)) elapsedTime = ((NSNumber)o).ToDouble();
            if (d.TryGetValue("bytesScanned", out o)) bytesScanned = ((NSNumber)o).ToDouble();
            if (d.TryGetValue("badBlocksCount", out o)) badBlocksCount = (ulong)((NSNumber)o).ToLong();
            if (d.TryGetValue("isCalculateRecoveryChances", out o)) isCalculateRecoveryChances = ((NSNumber)o).ToBool();
            if (d.TryGetValue("sectorSize", out o)) sectorSize = ((NSNumber)o).ToInt();
            if (d.TryGetValue("virtualPartitions", out o) && o is NSArray parts)
                foreach (NSObject p in parts)
                    virtualPartitions.Add((ulong)((NSNumber)p).ToLong());
            if (d.TryGetValue("scanParameters", out o)) scanParameters = o as NSDictionary;
            if (d.TryGetValue("deepScanner", out o)) deepScanState = o as NSDictionary;
            if (d.TryGetValue("currentCookie", out o)) currentCookie = (byte)((NSNumber)o).ToInt();
            if (d.TryGetValue("restorers", out o) && o is NSDictionary restorers)
                foreach (var kv in restorers)
                {
                    var rd = (NSDictionary)kv.Value;
                    var r = (AbstractRestorer)Activator.CreateInstance(Type.GetType(rd["class"].ToString()), true);
                    r.initWithDictionary(rd);
                    AbstractRestorer.register(byte.Parse(kv.Key), r);
                }
        }

        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            try
            {
                database?.Close();
                database = null;
                deepScanner?.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
