using System;
using System.Collections.Concurrent;
using System.IO;

namespace NortaRo.Cleanup
{
    /// <summary>
    /// The size analysis of a drive or folder for the clean-up screens: walks the tree into an
    /// ExistingFolder with sizes and counts per folder, reporting progress against the used space
    /// of the volume when a whole volume is scanned.
    /// </summary>
    public static class FolderSizeScanner
    {
        /// <summary>
        /// Total and free bytes of the volume that holds path; zero when it cannot be read.
        /// </summary>
        public static void VolumeSpace(string path, out ulong total, out ulong free)
        {
            total = free = 0;
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                total = (ulong)drive.TotalSize;
                free = (ulong)drive.AvailableFreeSpace;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scans path. progress gets the bytes found so far over the used bytes of the volume (or
        /// 0 as length for a folder, whose total is unknown) and returns false to stop. Returns the
        /// root folder, or null with error set when the path cannot be scanned or the scan was
        /// stopped (error stays null then).
        /// </summary>
        public static ExistingFolder Scan(string path, Func<RangeWithStage, bool> progress,
            ConcurrentDictionary<string, AbstractFSObject> files,
            ConcurrentDictionary<string, AbstractFSObject> folders, out string error)
        {
            error = null;
            ExistingFolder root;
            try
            {
                root = new ExistingFolder(path);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }

            ulong length = 0;
            string full = Path.GetFullPath(path);
            if (string.Equals(Path.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase))
            {
                ulong total, free;
                VolumeSpace(full, out total, out free);
                length = total > free ? total - free : 0;
            }

            string stage = Localizer.LocalizeString != null ? Localizer.LocalizeString("msg0993") : null;
            // Progress goes out at most ten times a second; the host's answer to the last report
            // stands in between.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long last = -1000;
            bool walking = true;
            bool finished = root.Walk((folder, found) =>
            {
                if (progress == null) return true;
                if (clock.ElapsedMilliseconds - last < 100) return walking;
                last = clock.ElapsedMilliseconds;
                var range = new RangeWithStage();
                range.location = length > 0 && found > length ? length : found;
                range.length = length;
                range.stage = stage;
                walking = progress(range);
                return walking;
            }, files, folders);
            return finished ? root : null;
        }
    }
}
