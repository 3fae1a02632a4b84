using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using DokanNet;

namespace NortaRo
{
    /// <summary>
    /// The other half of MountPreview: the map of preview files (keyed by their path in the
    /// volume, "\&lt;uid&gt;\&lt;n&gt;_&lt;name&gt;"), finding where the volume got mounted (the
    /// folder "\&lt;uid&gt;" exists only on this volume), and reading a preview file's data.
    /// </summary>
    partial class MountPreview
    {
        private string _detectedPath;
        private int _nextIndex;

        internal MountPreview()
        {
            previewFilesMap = new OrderedDictionary();
            previewFolderExt = ".preview";
        }

        /// <summary>
        /// Every root (drive or mount folder) where the volume with this uid is seen.
        /// </summary>
        internal List<string> getMountPaths(string uid)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(uid))
            {
                return result;
            }
            List<string> roots = new List<string>();
            string own = mountPath;
            if (own != null)
            {
                roots.Add(own);
            }
            try
            {
                roots.AddRange(Directory.GetLogicalDrives());
            }
            catch (Exception)
            {
            }
            foreach (string root in roots)
            {
                try
                {
                    if (Directory.Exists(Path.Combine(root, uid)) && !result.Contains(root))
                    {
                        result.Add(root);
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Runs after Mounted: waits up to five seconds for the volume to show up and keeps the
        /// first root it is seen at, which addFile uses to build the paths it gives out.
        /// </summary>
        void _detectMountPath()
        {
            string uid = _uid;
            lock (this)
            {
                _detectedPath = null;
            }
            ulong st = Module1.GetTickCount64();
            do
            {
                List<string> paths = getMountPaths(uid);
                if (paths.Count > 0)
                {
                    lock (this)
                    {
                        _detectedPath = paths[0];
                    }
                    return;
                }
                Module1.Sleep(100);
            }
            while (Module1.GetTickCount64() - st < 5000 && uid == _uid);
        }

        /// <summary>
        /// Puts file on the preview volume and returns its full path there, or null while the
        /// volume is not mounted.
        /// </summary>
        internal string addFile(AbstractFile file)
        {
            string root;
            string uid;
            lock (this)
            {
                root = _detectedPath ?? mountPath;
                uid = _uid;
            }
            if (root == null || uid == null || file == null)
            {
                return null;
            }
            string name = Path.GetFileName(file.fileName) ?? "file";
            string key;
            lock (previewFilesMap)
            {
                foreach (System.Collections.DictionaryEntry e in previewFilesMap)
                {
                    if (e.Value == file)
                    {
                        return Path.Combine(root, ((string)e.Key).TrimStart('\\'));
                    }
                }
                key = @"\" + uid + @"\" + (_nextIndex++) + "_" + name;
                previewFilesMap[key] = file;
            }
            return Path.Combine(root, key.TrimStart('\\'));
        }

        public override NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            AbstractFile f = info.Context as AbstractFile;
            if (f == null)
            {
                lock (previewFilesMap) { f = previewFilesMap[fileName] as AbstractFile; }
            }
            return readFileData(fileName, f, buffer, out bytesRead, offset, info);
        }
    }
}
