/*
 * Judges how well scanned files can be recovered and keeps the shared tables that judgement uses.
 * Several small values are packed into each file's _deletedState: bits 0–3 hold the
 * RECOVERY_CHANCE, bit 4 the decrease-by-integrity flag, bit 5 the data-integrity flag and bits
 * 6–7 the quickscan partition type, and each setter changes only its own bits. The static
 * constructor builds the extension tables that isAvailableAsNested consults and the confirmed-file
 * sets, which are static and so shared by all instances; Dispose empties those sets. Helpers
 * classify a file by its numeric fileCategory or its extension, and the two setRecoveryChanceFor…
 * methods pick a chance from the partition type and whether the fragment's file still exists.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.IO;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class RecoveryChance : IDisposable
    {
        /// <summary>
        /// Shared by all instances; created in the static constructor with an initial capacity of
        /// 4096 characters.
        /// </summary>
        private static StringBuilder descriptionStringBldr = null;

        /// <summary>
        /// Maps the extension of a possibly embedded file to the extensions of files that may hold
        /// it; isAvailableAsNested consults it only after containerFiles.
        /// </summary>
        private static Dictionary<string, string[]> nestedFiles = null;

        //
        // Перечень контейнеров - файлов?. Прочитанных как контейнеры, и из которых будет доступна вложенная 
        // информация - этот набор включает базовые полиглот документов MSO
        //
        private static Dictionary<string, string[]> containerFiles = null;

        //
        // Перечень контейнеров - прочитанных как контейнеры, из которых может стать доступной любая вложенная информация.
        //
        private static HashSet<string> universalContainer = null;
        /// <summary>
        /// Whole file names matched exactly by the default case-sensitive comparer; the static
        /// constructor adds only pagefile.sys.
        /// </summary>
        private static HashSet<string> filesWithUnknownChances = null;

        /// <summary>
        /// Lower-case extensions; the set uses the default case-sensitive comparer, so a lookup
        /// must lowercase its key first.
        /// </summary>
        private static HashSet<string> typesWithUnknownChances = null;

        private static Dictionary<UInt64, List<AbstractFile>> duplicatesRV = null;

        private BackgroundWorker _scanWorker = null;

        private DoWorkEventArgs _doWorkEventArg = null;
        
        // 
        // Типы сканеров, для которых необходимо вычисление оценки вероятности восстановления найденных файлов.
        //
        private static HashSet<int> supportedScannerTypes = new() { 
            16, 
            1, 
            0 
        };

        /// <summary>
        /// 512-byte buffer allocated once in the static constructor and shared by all instances.
        /// </summary>
        private static Byte[] firstSectorData = null;

        /// <summary>
        /// These scan flags and the context objects below are public static, so every instance and
        /// every caller sees the same values.
        /// </summary>
        public static bool __isDeepScanFreeSpaceOnly = false;
        public static bool __isMegascan = false;
        public static bool __isDeepscan = false;
        public static bool __isQuickscan = false;
        public static bool __isDiskscan = false;
        public static bool __isMountedImg = false;
        public static bool __isSsdWithTrim = false;
        public static bool __isSearchLive = false;
        public static bool __isSearchReconstructed = false;

        public static DiskInfo __disk = null;
        public static Scanner __scanner = null;
        public static DBScannerSession __scanRez = null;
        public static SessionManager __session = null;
        public static AbstractFileSystem __fileSystem = null;

        /// <summary>
        /// clearConfirmedFiles, and through it Dispose, empties both sets.
        /// </summary>
        public static HashSet<AbstractFile> confirmedByReconstructedFile = null;
        public static HashSet<AbstractFile> confirmedByQuickFsFile = null;

        /// <summary>
        /// Runs once before the class is first used. jpg and xmp share one nestedTypes array, and
        /// doc, ppt and xls share officeContent, so changing one entry's array changes the others
        /// too.
        /// </summary>
        static RecoveryChance()
        {
            string[] nestedTypes = new string[]
            {
                "jpg", "mpo", "tiff", "tif", "dng", "gpr", "erf", "iiq", "3fr", "fff",
                "orf", "pef", "kdc", "dcr", "srw", "sr2", "srf", "arw", "raw", "rwl",
                "rw2", "nef", "nrw", "cr2", "mos", "mef", "mrw", "raf", "x3f", "mp3",
                "mov", "mp4", "psd", "insp", "x3i"
            };

            nestedFiles = new Dictionary<string, string[]>(2);
            nestedFiles.Add("jpg", nestedTypes);
            nestedFiles.Add("xmp", nestedTypes);

            string[] officeContent = new string[] { "jpg", "png", "xml" };

            containerFiles = new Dictionary<string, string[]>(4);
            containerFiles.Add("doc", officeContent);
            containerFiles.Add("ppt", officeContent);
            containerFiles.Add("xls", officeContent);
            containerFiles.Add("xhw", new string[] { "mc2", "mp3", "png" });
            // x3i is both a container here and a possible host in nestedTypes; because
            // isAvailableAsNested checks containerFiles first, this list decides for any file
            // inside an x3i.
            containerFiles.Add("x3i", new string[] { "x3f", "xml", "jpg" });

            filesWithUnknownChances = new HashSet<string>();
            filesWithUnknownChances.Add("pagefile.sys");

            universalContainer = new HashSet<string>();
            universalContainer.Add("tar");

            typesWithUnknownChances = new HashSet<string>(new string[] { "dmg", "vhd", "vhdx", "vmdx", "vmdk", "iso", "img" });

            confirmedByQuickFsFile = new HashSet<AbstractFile>();
            confirmedByReconstructedFile = new HashSet<AbstractFile>();
            duplicatesRV = new Dictionary<UInt64, List<AbstractFile>>();
            descriptionStringBldr = new StringBuilder(4096);
            firstSectorData = new Byte[512];
        }

        /// <summary>
        /// Keeps the worker and its event arguments for this instance; the tables are static and
        /// were already built by the static constructor.
        /// </summary>
        public RecoveryChance(BackgroundWorker scanWorker, DoWorkEventArgs e, DBScannerSession rezults)
        {
            _scanWorker = scanWorker;
            _doWorkEventArg = e;
        }

        /// <summary>
        /// Empties the static confirmed sets, which affects every instance.
        /// </summary>
        private void clearConfirmedFiles()
        {
            confirmedByQuickFsFile.Clear();
            confirmedByReconstructedFile.Clear();

            GC.KeepAlive(this);
        }

        public static void setFileRecoveryChance(AbstractFile file, RECOVERY_CHANCE chance)
        {
            // Merges chance into the low four bits: ((v ^ s) & 15) ^ s takes v inside the mask and
            // keeps s outside it. Example: state 0x35 with chance 3 gives (0x36 & 15) ^ 0x35 =
            // 0x33, so bits 4–15 stay as they were. A chance above 15 loses its higher bits.
            file._deletedState = (ushort)(((ushort)chance ^ file._deletedState) & 15 ^ file._deletedState);

            return;
        }

        public static RECOVERY_CHANCE getFileRecoveryChance(AbstractFile file)
        {
            // Reads back only the low four bits written by setFileRecoveryChance.
            return (RECOVERY_CHANCE)(file._deletedState & 15);
        }

        public static void setFileDataIntegrity(AbstractFile file, FS_FILE_DATA_INTEGRITY fi)
        {
            byte integrity;

            ushort state = file._deletedState;

            // WITH_TRIM, DEFRAGMENTED and MODIFCATION_UNKNOWN set the flag; every other value
            // clears it.
            switch (fi)
            {
                case FS_FILE_DATA_INTEGRITY.WITH_TRIM:
                case FS_FILE_DATA_INTEGRITY.DEFRAGMENTED:
                case FS_FILE_DATA_INTEGRITY.MODIFCATION_UNKNOWN:
                    {
                        integrity = 1;
                        break;
                    }

                default:
                    {
                        integrity = 0;
                        break;
                    }
            }

            // Same merge with mask 32: integrity << 5 is 32 or 0, so only bit 5 changes.
            file._deletedState = (ushort)(((ushort)(integrity << 5) ^ state) & 32 ^ state);
            
            return;
        }

        public static bool getFileDataIntegrity(AbstractFile file)
        {
            return ((byte)(file._deletedState >> 5) & 1) != 0;
        }

        public static void setFileQuickscanPartitionType(AbstractFile file, QUICKSCAN_FS_TYPE type)
        {
            ushort state = file._deletedState;

            // Mask 192 covers bits 6 and 7, so only the two low bits of type are kept: a type
            // value of 5 (320 after the shift) is stored and read back as 1.
            file._deletedState = (ushort)(((ushort)type << 6 ^ state) & 192 ^ state);

            return;
        }

        public static QUICKSCAN_FS_TYPE getFileQuickscanPartitionType(AbstractFile file)
        {
            return (QUICKSCAN_FS_TYPE)((file._deletedState >> 6) & 3);
        }

        public static void setRequireDecreaseChanceByDataIntegrity(AbstractFile file, bool decrease)
        {
            // 65519 is 0xFFEF, which clears bit 4 before the flag is ORed back in; all other bits
            // are kept.
            file._deletedState = (ushort)((byte)(decrease ? 1 : 0) << 4 | (ushort)(file._deletedState & 65519));
            return;
        }

        public static bool getRequireDecreaseChanceByDataIntegrity(AbstractFile file)
        {
            return ((byte)(file._deletedState >> 4) & 1) != 0;
        }

        public static RECOVERY_CHANCE_CATEGORY getRecoveryChanceCategory(AbstractFile file)
        {
            RECOVERY_CHANCE_CATEGORY fCat;

            // Maps the numeric fileCategory onto a chance category; values with no case, such as
            // 5, 17 or anything above 22, fall through to UNKNOWN.
            switch (file.fileCategory)
            {
                case 0:
                case 6:
                    {
                        fCat = RECOVERY_CHANCE_CATEGORY.IMAGE;

                        break;
                    }

                case 1:
                case 2:
                case 10:
                case 13:
                case 14:
                case 15:
                case 16:
                    {
                        fCat = RECOVERY_CHANCE_CATEGORY.FILE;

                        break;
                    }

                case 3:
                case 4:
                    {
                        fCat = RECOVERY_CHANCE_CATEGORY.SYSTEM;

                        break;
                    }

                case 7:
                case 8:
                case 9:
                case 11:
                case 12:
                case 19:
                case 20:
                case 21:
                case 22:
                    {
                        // MEDIA is the result that CompareQuickAndFsReconstructedSort tests when
                        // it orders these files after all others.
                        fCat = RECOVERY_CHANCE_CATEGORY.MEDIA;

                        break;
                    }

                case 18:
                    {
                        fCat = RECOVERY_CHANCE_CATEGORY.PARTITION_IMAGE;

                        break;
                    }

                default:
                    {
                        fCat = RECOVERY_CHANCE_CATEGORY.UNKNOWN;

                        break;
                    }
            }

            return fCat;
        }

        public static bool isFileExisting(AbstractFile file)
        {
            byte category = file.fileCategory;

            // Only categories 1, 4, 13, 15 and 18 count as existing; getRecoveryChanceCategory
            // maps them to FILE, SYSTEM or PARTITION_IMAGE, never to IMAGE or MEDIA.
            switch (category)
            {
                case 1:
                case 15:
                case 13:
                case 4:
                case 18:
                    {
                        return true;
                    }

                default:
                    {
                        break;
                    }
            }

            return false;
        }

        public static bool isScanTypeRequireRecoveryChances(int scanType)
        {
            // Membership test against the static set of scanner type codes 16, 1 and 0.
            return supportedScannerTypes.Contains(scanType);
        }

        public static string rcDescription(AbstractFile af)
        {
            // Reads the same low four bits as getFileRecoveryChance; a value with no matching case
            // yields "UNKNOWN".
            switch ((RECOVERY_CHANCE)(af._deletedState & 15))
            {
                case RECOVERY_CHANCE.WAITING:
                {
                    return "WAITING";
                }

                case RECOVERY_CHANCE.CALCULATION:
                {
                    return "CALCULAT";
                }

                case RECOVERY_CHANCE.POOR:
                {
                    return "POOR";
                }

                case RECOVERY_CHANCE.BELOW_AVERAGE:
                {
                    return "BELOW_AVER";
                }

                case RECOVERY_CHANCE.AVERAGE:
                {
                    return "AVERAGE";
                }

                case RECOVERY_CHANCE.ABOVE_AVERAGE:
                {
                    return "ABOVE_AVER";
                }

                case RECOVERY_CHANCE.GOOD:
                {
                    return "GOOD";
                }

                case RECOVERY_CHANCE.EXCELLENT:
                {
                    return "EXCELLENT";
                }
            }

            return "UNKNOWN";
        }

        private void setFileRecoveryChanceForAll(List<AbstractFSObject> list, RECOVERY_CHANCE chance)
        {
            // Each element must be a DDFile or the cast throws InvalidCastException partway
            // through, leaving earlier elements already changed; deletedStateChanged runs right
            // after each new chance is stored.
            for (int i = 0; i < list.Count; i++)
            {
                DDFile ddf = (DDFile)list[i];

                setFileRecoveryChance(ddf, chance);
                ddf.deletedStateChanged();
            }

            GC.KeepAlive(this);

            return;
        }

        /// <summary>
        /// Signals a state change for each file without altering _deletedState; the same DDFile
        /// cast rule applies.
        /// </summary>
        private void setUpdateDeletedStateForAll(List<AbstractFSObject> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                DDFile ddf = (DDFile)list[i];

                ddf.deletedStateChanged();
            }

            GC.KeepAlive(this);

            return;
        }

        private static bool compareFilesByType(AbstractFile first, AbstractFile second)
        {
            string ext1, ext2;

            ext1 = Path.GetExtension(first.fileName);
            ext2 = Path.GetExtension(second.fileName);

            // A file without an extension never matches, even when both files lack one.
            if (!string.IsNullOrEmpty(ext1) && (!string.IsNullOrEmpty(ext2)))
            {
                // Substring(1) drops the leading dot and ToLower makes the comparison
                // case-insensitive, so "A.JPG" and "b.jpg" match at once.
                ext1 = ext1.Substring(1).ToLower();
                ext2 = ext2.Substring(1).ToLower();

                if (ext1 == ext2)
                {
                    return true;
                }

                // Different extensions still match when both fall in the same known group, for
                // example two extensions both listed in SessionManager._EXT_PICTURE; Other on
                // either side means no match, and the second lookup is skipped when the first is
                // already Other.
                FileGroupType r1, r2;

                r1 = getFileGroupType(first);

                if (r1 == FileGroupType.Other)
                {
                    return false;
                }

                r2 = getFileGroupType(second);

                if (r2 == FileGroupType.Other)
                {
                    return false;
                }

                return (r1 == r2);
            }

            return false;
        }

        private static FileGroupType getFileGroupType(AbstractFile file)
        {
            FileGroupType fgt;

            string ext = Path.GetExtension(file.fileName);

            fgt = FileGroupType.Other;

            if (!string.IsNullOrEmpty(ext))
            {
                // A bare "." has length 1 and leaves the result as Other.
                if (ext.Length != 1)
                {
                    string val = ext.Substring(1).ToLower();

                    // Lists are tried in the order picture, sound, video, archive, text, so an
                    // extension in more than one list gets the first group that contains it.
                    if (SessionManager._EXT_PICTURE.Contains(val))
                    {
                        fgt = FileGroupType.Pictures;
                    }
                    else
                    {
                        if (SessionManager._EXT_SOUND.Contains(val))
                        {
                            fgt = FileGroupType.Audio;
                        }
                        else
                        {
                            if (SessionManager._EXT_VIDEO.Contains(val))
                            {
                                fgt = FileGroupType.Video;
                            }
                            else
                            {
                                if (SessionManager._EXT_ARCH.Contains(val))
                                {
                                    fgt = FileGroupType.Archives;
                                }
                                else
                                {
                                    fgt = SessionManager._EXT_TEXT.Contains(val) ? FileGroupType.Documents : fgt;
                                }
                            }
                        }
                    }
                }
            }

            return fgt;
        }

        private bool getNtfsFileDataInfo(AbstractFile file, ref NtfsDataInfoWrapper info)
        {
            // Returns true whenever the key exists; if the stored object is not an
            // NtfsDataInfoWrapper, info is still set to null.
            NSDictionary dict = file.attributes;
            NSObject obj = null;

            if (dict != null)
            {
                if (dict.TryGetValue("NTFSFileDataInfo", out obj))
                {
                    info = obj as NtfsDataInfoWrapper;
                    GC.KeepAlive(this);

                    return true;
                }
            }

            info = null;

            return false;
        }

        private bool getExt4FileDataInfo(AbstractFile file, ref Ext4DataInfoWrapper info)
        {
            // Same lookup as getNtfsFileDataInfo, under the key "EXT4FileDataInfoKey".
            NSDictionary dict = file.attributes;
            NSObject obj = null;

            if (dict != null)
            {
                if (dict.TryGetValue("EXT4FileDataInfoKey", out obj))
                {
                    info = obj as Ext4DataInfoWrapper;
                    GC.KeepAlive(this);

                    return true;
                }
            }

            info = null;

            return false;
        }

        private static bool isFileHasDeepSignature(AbstractFile file)
        {
            // Any extension that getFileGroupType places in a group counts.
            return (getFileGroupType(file) != FileGroupType.Other);
        }

        /// <summary>
        /// Order of checks: a universal container (tar) accepts anything; otherwise, if the
        /// container's extension has an entry in containerFiles, that list alone decides; only then
        /// is nestedFiles consulted by the nested file's extension. Example: x.jpg inside y.mov is
        /// true through nestedFiles["jpg"], while x.xmp inside y.x3i is false because the x3i list
        /// (x3f, xml, jpg) decides first, even though nestedFiles["xmp"] names x3i.
        /// </summary>
        private static bool isAvailableAsNested(AbstractFile possiblyNested, AbstractFile including)
        {
            string foundExtPossiblyNested, foundExtIncluding;
            string[] acceptableTypes = null, possibleTypes = null;

            foundExtPossiblyNested = null;
            foundExtIncluding = null;
            acceptableTypes = null;
            possibleTypes = null;

            foundExtIncluding = Path.GetExtension(including.fileName);

            if (!string.IsNullOrEmpty(foundExtIncluding))
            {
                foundExtIncluding = foundExtIncluding.Substring(1).ToLower();

                // A tar container accepts the nested file even when that file has no extension.
                if (universalContainer.Contains(foundExtIncluding))
                {
                    return true;
                }
            }

            foundExtPossiblyNested = Path.GetExtension(possiblyNested.fileName);

            if (!string.IsNullOrEmpty(foundExtPossiblyNested))
            {
                foundExtPossiblyNested = foundExtPossiblyNested.Substring(1).ToLower();

                if (!string.IsNullOrEmpty(foundExtIncluding))
                {
                    if (containerFiles.TryGetValue(foundExtIncluding, out acceptableTypes))
                    {
                        return Array.IndexOf(acceptableTypes, foundExtPossiblyNested) >= 0;
                    }

                    if (nestedFiles.TryGetValue(foundExtPossiblyNested, out possibleTypes))
                    {
                        return Array.IndexOf(possibleTypes, foundExtIncluding) >= 0;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads bits 6–7 of _deletedState directly, the same value getFileQuickscanPartitionType
        /// returns. An exFAT or NTFS partition gives EXCELLENT if the fragment's file still exists
        /// and GOOD otherwise; any other type gives ABOVE_AVERAGE or AVERAGE. The chance is written
        /// into the file's low bits and also returned.
        /// </summary>
        private RECOVERY_CHANCE setRecoveryChanceForFsQuickscanFile(FileFragment fileFragment)
        {
            RECOVERY_CHANCE rc;
            QUICKSCAN_FS_TYPE fsType;

            AbstractFile file = fileFragment.file;
            fsType = (QUICKSCAN_FS_TYPE)((file._deletedState >> 6) & 3);

            switch (fsType)
            {
                case QUICKSCAN_FS_TYPE.PART_TYPE_EXFAT:
                case QUICKSCAN_FS_TYPE.PART_TYPE_NTFS:
                    {
                        rc = (fileFragment.isExistingFile() ? RECOVERY_CHANCE.EXCELLENT : RECOVERY_CHANCE.GOOD);
                        break;
                    }

                default:
                    {
                        rc = (fileFragment.isExistingFile() ? RECOVERY_CHANCE.ABOVE_AVERAGE : RECOVERY_CHANCE.AVERAGE);
                        break;
                    }
            }

            setFileRecoveryChance(file, rc);

            GC.KeepAlive(this);

            return rc;
        }

        /// <summary>
        /// Ignores the partition type: an existing file gets ABOVE_AVERAGE and any other file
        /// AVERAGE, the same pair a quickscan file gets on a partition that is neither exFAT nor
        /// NTFS.
        /// </summary>
        private RECOVERY_CHANCE setRecoveryChanceForFsReconstructedFile(FileFragment fileFragment)
        {
            AbstractFile file = fileFragment.file;

            RECOVERY_CHANCE rc = (fileFragment.isExistingFile() ? RECOVERY_CHANCE.ABOVE_AVERAGE : RECOVERY_CHANCE.AVERAGE);

            setFileRecoveryChance(file, rc);

            GC.KeepAlive(this);

            return rc;
        }

        /// <summary>
        /// Only the disposing path clears the confirmed sets; because they are static, disposing
        /// any instance empties them for all instances.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                clearConfirmedFiles();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
