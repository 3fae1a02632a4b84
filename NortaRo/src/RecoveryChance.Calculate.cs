using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NortaRo
{
    partial class RecoveryChance
    {
        /// <summary>
        /// Rates every file the scan found:
        /// <list type="bullet">
        /// <item>a file the file system lists (quick scan) by its partition type and whether it
        /// still exists;</item>
        /// <item>a file rebuilt from file-system records as a reconstructed file;</item>
        /// <item>a carved file as Good, Excellent when a file-system file starts at the same block
        /// (it confirms the carving), one step lower when its data may have changed;</item>
        /// <item>disk images and the like, whose content cannot be judged, as Unknown.</item>
        /// </list>
        /// Each rated file writes its state to the session database.
        /// </summary>
        public void calculate(DBScannerSession scan, DiskInfo disk)
        {
            __scanRez = scan;
            __disk = disk;
            __scanner = Scanner.shared;
            __session = SessionManager.shared;
            __fileSystem = disk?.fs;
            __isSsdWithTrim = false;
            __isDeepScanFreeSpaceOnly = Scanner.shared.scanFreeSpaceOnly;
            __isQuickscan = scan.scanType == (int)ScanType.QuickScan;
            __isDeepscan = scan.scanType == (int)ScanType.DeepScan;
            __isMegascan = scan.scanType == (int)ScanType.MegaScan;

            List<AbstractFSObject> all;
            lock (SessionManager.shared.sessionLock)
                all = new List<AbstractFSObject>(scan.m_resultFiles);

            // Files the file system lists, by start block, to confirm carved files.
            var fsByStart = new Dictionary<ulong, AbstractFile>();
            foreach (AbstractFSObject o in all)
            {
                if (o is AbstractFile f && isFsFile(f) && f.filePlace != null && f.filePlace.size > 0
                    && f.startBlock != ulong.MaxValue && !fsByStart.ContainsKey(f.startBlock))
                    fsByStart[f.startBlock] = f;
            }

            int n = all.Count;
            ulong bad = 0;
            for (int i = 0; i < n; i++)
            {
                if (Scanner.shared.isCancelled || (_scanWorker != null && _scanWorker.CancellationPending))
                    break;
                if (!(all[i] is AbstractFile file))
                    continue;
                rateFile(file, fsByStart);
                var chance = getFileRecoveryChance(file);
                if (chance == RECOVERY_CHANCE.POOR || chance == RECOVERY_CHANCE.BELOW_AVERAGE)
                    bad++;
                if (file is DDFile dd)
                    dd.deletedStateChanged();
                if ((i & 1023) == 0)
                    Scanner.shared.ReportScanProgress(new RangeWithStage((ulong)i, (ulong)n, Localizer.LocalizeString("msg2779")), false);
            }
            // The files with poor chances make the "bad" group the host lists.
            ScannerRezult._fileGroupCntInfo[FileGroupType.bad] = bad;
            scan.database?.flush();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Whether a file came from the file system's own records (listed or deleted entries).
        /// </summary>
        private static bool isFsFile(AbstractFile file)
        {
            var cat = getRecoveryChanceCategory(file);
            return cat == RECOVERY_CHANCE_CATEGORY.FILE || cat == RECOVERY_CHANCE_CATEGORY.SYSTEM;
        }

        private void rateFile(AbstractFile file, Dictionary<ulong, AbstractFile> fsByStart)
        {
            string name = Path.GetFileName(file._fileName ?? "");
            string ext = DBScannerSession.extOf(file._fileName);
            if (filesWithUnknownChances.Contains(name.ToLowerInvariant()) || typesWithUnknownChances.Contains(ext))
            {
                setFileRecoveryChance(file, RECOVERY_CHANCE.UNKNOWN);
                return;
            }
            var fragment = new FileFragment(file);
            switch (getRecoveryChanceCategory(file))
            {
                case RECOVERY_CHANCE_CATEGORY.FILE:
                case RECOVERY_CHANCE_CATEGORY.SYSTEM:
                    setRecoveryChanceForFsQuickscanFile(fragment);
                    confirmedByQuickFsFile.Add(file);
                    break;
                case RECOVERY_CHANCE_CATEGORY.MEDIA:
                    setRecoveryChanceForFsReconstructedFile(fragment);
                    confirmedByReconstructedFile.Add(file);
                    break;
                case RECOVERY_CHANCE_CATEGORY.IMAGE:
                case RECOVERY_CHANCE_CATEGORY.PARTITION_IMAGE:
                    if (file.startBlock != ulong.MaxValue && fsByStart.TryGetValue(file.startBlock, out AbstractFile fsFile)
                        && compareFilesByType(file, fsFile))
                        setFileRecoveryChance(file, RECOVERY_CHANCE.EXCELLENT);
                    else
                        setFileRecoveryChance(file, RECOVERY_CHANCE.GOOD);
                    break;
                default:
                    setFileRecoveryChance(file, RECOVERY_CHANCE.AVERAGE);
                    break;
            }
            if (getFileDataIntegrity(file) || getRequireDecreaseChanceByDataIntegrity(file))
                fragment.decreaseRecoveryChance();
            if (file.size == 0)
                setFileRecoveryChance(file, RECOVERY_CHANCE.EXCELLENT);
        }
    }
}
