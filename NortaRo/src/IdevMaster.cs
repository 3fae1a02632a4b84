/*
 * Drives extraction of data from an iOS backup or a connected device into a temporary workspace
 * folder. OpenWithBackup or OpenWithDevice sets the mode, the info dictionary, the Preparing stage
 * and a fresh per-directory name table. Process then runs a fixed sequence of steps and appends
 * results to the caller's list. The shown steps check m_stage before running, and ExtractChats
 * advances it. Helper methods hand out unique file stems and temporary paths under the builder
 * folder that Prepare creates.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Claunia.PropertyList;
using Microsoft.Win32;

namespace NortaRo
{
    public sealed partial class IdevMaster
    {
        public string m_workspacePath;
        public byte m_hlinkCookie;
        public byte m_afcCookie;
        public IdevMode m_mode;
        public NSDictionary m_info;
        public IdevDeviceHandle m_amDevice;
        public IdevStage m_stage;
        public Object m_closure;
        public IdevKeysClosure m_keychainClosure;
        public string m_builderPath;
        public string m_backupPath;
        public bool m_treatAsEncrypted;
        public string m_cryptoPassword;
        public int m_cryptoAttempts;
        /// <summary>
        /// Maps a directory to a table of lower-cased stems, each with the count of times it was
        /// handed out.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> m_dirs;

        public string WorkspacePath { get { return this.m_workspacePath; } set { this.m_workspacePath = value; } }
        public byte HLinkCookie { get { return this.m_hlinkCookie; } set { this.m_hlinkCookie = value; } }
        public byte AFCCookie { get { return this.m_afcCookie; } set { this.m_afcCookie = value; } }

        public string Password
        {
            get
            {
                return m_cryptoPassword;
            }
            set
            {
                m_cryptoPassword = value;
            }
        }

        public int DecryptionAttempts
        {
            get
            {
                return m_cryptoAttempts;
            }
        }

        public void OpenWithBackup(NSDictionary info)
        {
            this.m_mode = IdevMode.Backup;
            this.m_amDevice = null;
            this.m_info = info;
            this.m_stage = IdevStage.Preparing;
            // Resetting this table keeps name counts from an earlier source from leaking into the
            // new one.
            this.m_dirs = new Dictionary<string,Dictionary<string,int>>(128);
            this.m_keychainClosure = null;
        }

        public void OpenWithDevice(NSDictionary info, IdevDeviceHandle amDevice)
        {
            this.m_mode = IdevMode.Device;
            this.m_amDevice = amDevice;
            this.m_info = info;
            this.m_stage = IdevStage.Preparing;
            this.m_dirs = new Dictionary<string, Dictionary<string, int>>(128);
            this.m_keychainClosure = null;
        }

        public void Close()
        {
            this.m_mode = IdevMode.None;
        }

        public IdevMode Mode { get { return this.m_mode; } }

        /// <summary>
        /// The order matters: Prepare sets m_builderPath before any temp path is made, and
        /// ExtractNotes receives m_keychainClosure only after ExtractKeychain has run. m_files is
        /// set only for the duration of this call.
        /// </summary>
        public void Process(List<AbstractFSObject> files)
        {
            this.m_files = files;
            this.Prepare();
            this.DownloadIfNeed();
            this.RetrieveAfcIfNeed();
            this.RetrieveHouseArrestIfNeed();
            this.DecryptIfNeed();
            this.ExtractFiles();
            this.ExtractContacts();
            this.ExtractCalendar();
            this.ExtractKeychain();
            this.ExtractNotes(m_keychainClosure);
            this.ExtractChats();
            this.ExtractCalls();
            this.ExtractBookmarks();
            this.ExtractVoiceMemos();
            this.ExtractVoiceMails();
            this.ExtractPhotosLibrary();
            this.ExtractWallet();
            this.ExtractJournal();

            this.m_files = null;
        }

        public IdevStage Stage
        {
            get { return this.m_stage; }
        }

        void Prepare()
        {
            // Runs only while the stage is at or below zero, so later calls do not create another
            // temporary folder.
            if (m_stage <= 0)
            {
                NSObject value;
                m_treatAsEncrypted = false;
                if (m_mode == IdevMode.Backup)
                    m_treatAsEncrypted = m_info.TryGetValue("isEncrypted", out value) && (value as NSNumber).ToBool();
                else if (m_mode == IdevMode.Device)
                    m_treatAsEncrypted = m_info.TryGetValue("backup.willEncrypt", out value) && (value as NSNumber).ToBool();

                // GetRandomFileName gives a random short name, so each session gets its own
                // subfolder, such as "idev" followed by that name.
                var guid = System.IO.Path.GetRandomFileName();
                var subDirName = "idev" + guid;

                string path = System.IO.Path.Combine(m_workspacePath, subDirName);
                this.m_builderPath = path;
                System.IO.Directory.CreateDirectory(path);
                Logger.Info("[iOS] Will use folder {0} for temporary files.", this.m_builderPath);
            }
        }

        void ExtractChats()
        {
            if (m_stage <= IdevStage.Chats)
            {
                m_stage = IdevStage.Chats;
                // Makes eight calls, for kinds 1 through 8.
                for (int kind = 1; kind < 9; ++kind)
                    ExtractMessengerChats(kind);
            }
        }

        public AbstractFile CommenceFile()
        {
            return new AbstractFile();
        }

        public void CompleteFile(AbstractFile af)
        {
            // This must be called while Process runs, since m_files is null before and after it.
            m_files.Add(af);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Cuts the stem to 200 characters and then counts repeats per directory, ignoring case.
        /// Asking for "Photo" three times in one folder returns "Photo", then "Photo 2", then
        /// "Photo 3".
        /// </summary>
        public string EnsureUniqueStemInDirectory(string stem, string dir)
        {
            Dictionary<string, int> dirDict = null;
            const int maxStemSize = 200;

            if (stem.Length > maxStemSize) stem = stem.Substring(0, maxStemSize);

            dirDict = null;
            if (!m_dirs.TryGetValue(dir, out dirDict))
            {
                dirDict = new Dictionary<string, int>(32);
                m_dirs.Add(dir, dirDict);
            }

            int last;
            string key = stem.ToLowerInvariant();
            if (!dirDict.TryGetValue(key, out last))
            {
                dirDict.Add(key, 1);
            }
            else
            {
                last += 1;
                dirDict[key] = last;
                stem = String.Format("{0} {1}", stem, last);
            }

            GC.KeepAlive(this);
            return stem;
        }

        /// <summary>
        /// Only builds the path and creates no file. Dots in the random part become underscores so
        /// it adds no extension; prefix "img_" and suffix ".jpg" give img_ plus the random part
        /// plus .jpg.
        /// </summary>
        public string MakeTempFile(string prefix, string suffix)
        {
            if (prefix == null) prefix = String.Empty;
            if (suffix == null) suffix = String.Empty;

            string r, name = "";
            name = prefix + Path.GetRandomFileName().Replace('.', '_') + suffix;
            r = Path.Combine(m_builderPath, name);
            GC.KeepAlive(this);
            return r;
        }

        /// <summary>
        /// Creates a temporary folder and returns its full path.
        /// </summary>
        /// <param name="prefix">Flavor to the folder name.</param>
        public string MakeTempFolder(string prefix)
        {
            if (prefix == null) prefix = String.Empty;
            
            string r, name;
            name = prefix + Path.GetRandomFileName().Replace('.', '_');
            r = Path.Combine(m_builderPath, name);
            // Unlike MakeTempFile, this creates the folder on disk, so m_builderPath must already
            // be set by Prepare.
            Directory.CreateDirectory(r);
            GC.KeepAlive(this);
            return r;
        }
    }
}
