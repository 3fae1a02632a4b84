using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
    // The camera scan's other half: the deep scanner lists, the camera type votes, the cluster
    // passes that ClusterGroupScanner runs, and how found files enter the results.
    public partial class GprScanner
    {
        internal readonly List<DeepAbstract> deepersListForJpg = new List<DeepAbstract>();
        internal readonly List<DeepAbstract> deepersListForMov = new List<DeepAbstract>();
        internal readonly List<DeepAbstract> deepersListForTiff = new List<DeepAbstract>();
        internal readonly List<DeepAbstract> deepersListForWav = new List<DeepAbstract>();

        // Candidate cluster sizes and starts, best first once sorted.
        private List<ClusterParametersSuggested> suggestedClusterParameters = new List<ClusterParametersSuggested>();

        // Clusters (relative to the cluster area start) whose data begins with a chain of
        // length-prefixed video NAL units; written by test_mp4_frame.
        internal SectorMap frameMap;
        // Guards the section tables, which test_mp4_sect fills while test_mp4_frame runs.
        private readonly object sectionLock = new object();

        // Bytes of the native section statistics block; its first int counts ftyp sections.
        private const ulong foundStatisticsSize = 64UL;

        // MP4 box types looked for by the section pass (the jump table is built for these).
        internal static readonly uint[] sectionBoxTypes = new uint[]
        {
            0x66747970U, // ftyp
            0x6D6F6F76U, // moov
            0x6D646174U, // mdat
            0x66726565U, // free
            0x736B6970U, // skip
            0x77696465U, // wide
            0x75756964U  // uuid
        };

        public unsafe GprScanner()
        {
            cameraTypesDetected = new Dictionary<GprCameraType, int>();
            cameraTypesDetectedExactly = new Dictionary<GprCameraType, int>();
            cameraTypesDetectedByImages = new Dictionary<GprCameraType, int>();
            cameraModelsDetected = new Dictionary<string, int>();
            cameraMakersDetected = new Dictionary<string, int>();
            ftypSectionGroups = new Dictionary<uint, SectionGroupInfo>();
            moovMd5Hash = new Dictionary<string, AbstractFile>();
            reconstructedFtypOffsets = new HashSet<ulong>();
            notReconstructedFtypOffsets = new HashSet<ulong>();
            quickScanFiles = new Dictionary<ulong, AbstractFile>();
            cameraType = GprCameraType.Unknown;
            sectorSize = 512;
            blockSize = 512;
            currentStage = 0;
            currentSubStage = GprScanSubStage.BaseFiles;
            totalStageCount = 3U;
            foundSections = (sectionSearchStatistics*)Module1._aligned_malloc(foundStatisticsSize, 16UL);
            new Span<byte>(foundSections, (int)foundStatisticsSize).Clear();
            foundSigns = (signsSearchStatistics*)Module1._aligned_malloc(foundStatisticsSize, 16UL);
            new Span<byte>(foundSigns, (int)foundStatisticsSize).Clear();
            vma = new VirtualMemoryAnalyzer();
        }

        /// <summary>
        /// The types with their counts, most votes first; equal counts keep the enum order. Null
        /// when there is nothing to sort.
        /// </summary>
        public static KeyValuePair<GprCameraType, int>[] getCameraTypesSorted(Dictionary<GprCameraType, int> cameraTypes)
        {
            if (cameraTypes == null || cameraTypes.Count == 0)
            {
                return null;
            }
            List<KeyValuePair<GprCameraType, int>> list = new List<KeyValuePair<GprCameraType, int>>(cameraTypes);
            list.Sort((a, b) =>
            {
                int byCount = b.Value.CompareTo(a.Value);
                return byCount != 0 ? byCount : ((int)a.Key).CompareTo((int)b.Key);
            });
            return list.ToArray();
        }

        /// <summary>
        /// A partition can be read by the quick scan when the disk says so and its file system is a
        /// real one.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool diskCanQuickScan(DiskInfo disk)
        {
            if (disk == null || !disk.canQuickScan)
            {
                return false;
            }
            return disk.fs == null || !disk.fs.isVirtual;
        }

        /// <summary>
        /// Puts a found file into the results. A file whose start was already found by the quick
        /// scan is a duplicate and is skipped. Its category comes from its extension, its camera
        /// from its stored type; with markClustersUsed its clusters (past skipBytes) are marked
        /// in the sector map so later passes do not take them again.
        /// </summary>
        internal void addFile2Results(AbstractFile file, List<AbstractFSObject> foundFiles, [MarshalAs(UnmanagedType.U1)] bool isVideoFile, [MarshalAs(UnmanagedType.U1)] bool markClustersUsed, long skipBytes)
        {
            if (file == null)
            {
                return;
            }
            if (quickScanFiles.ContainsKey(file.startBlock))
            {
                duplicatesSkipped++;
                if (Module1.GprScanMonitoringIsVerbose())
                {
                    Logger.Info($"[GoPro]: #{file.startBlock} - skipped, the quick scan has found it already");
                }
                return;
            }
            if (!isExistFileCategory(file))
            {
                file.fileCategory = (byte)fileCategoryForName(file._fileName, isVideoFile);
            }
            if (markClustersUsed && clusterSizeBytes > 0U)
            {
                ulong size = getConfirmedSizeForFile(file);
                if (size == 0UL)
                {
                    size = file.size;
                }
                ulong counted = size > (ulong)skipBytes ? size - (ulong)skipBytes : 0UL;
                int clusters = (int)((counted + clusterSizeBytes - 1UL) / clusterSizeBytes);
                setFileClustersUsedState(file, clusters, skipBytes);
            }
            if (isVideoFile)
            {
                reconstructedFtypOffsets.Add(file.startBlock * (ulong)sectorSize);
                GprCameraType type = getCameraTypeInfoForVideoFile(file);
                if (type != GprCameraType.Auto)
                {
                    addCounter(cameraTypesDetectedExactly, type);
                }
            }
            file.restorerCookie = restorerCookie;
            foundFiles.Add(file);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// A photo's camera maker and model (from its metadata) count as a vote for its camera
        /// type; the image's start is kept as an image signature.
        /// </summary>
        internal void countImageCamera(string make, string model, ulong diskOffset)
        {
            lock (diskOffsetImageSig)
            {
                diskOffsetImageSig.Add(diskOffset);
                GprCameraType type = GprCameraType.Auto;
                if (!string.IsNullOrWhiteSpace(model))
                {
                    model = model.Trim();
                    addCounterForString(ref cameraModelsDetected, model);
                    type = getCameraTypeByImageModel(model);
                }
                if (!string.IsNullOrWhiteSpace(make))
                {
                    make = make.Trim();
                    addCounterForString(ref cameraMakersDetected, make);
                    if (type == GprCameraType.Auto)
                    {
                        type = getCameraTypeByImageMaker(make);
                    }
                }
                if (type != GprCameraType.Auto)
                {
                    addCounter(cameraTypesDetectedByImages, type);
                }
            }
        }

        /// <summary>
        /// An empty (all zero) cluster was read: unless the user already chose to skip them, the
        /// app is to offer skipping them when files are rebuilt.
        /// </summary>
        internal void noteEmptyCluster()
        {
            if (!ignoreEmptyClusters)
            {
                needToNotifyAboutEmptyClusters = true;
            }
        }

        private static void addCounter(Dictionary<GprCameraType, int> dic, GprCameraType type)
        {
            dic.TryGetValue(type, out int count);
            dic[type] = count + 1;
        }

        /// <summary>
        /// The category the camera scan gives a file, by its extension.
        /// </summary>
        internal static FILE_CATEGORY fileCategoryForName(string name, bool isVideoFile)
        {
            string ext = (Module1.gsr(name) ?? "").ToLowerInvariant();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                    return FILE_CATEGORY.FCJPG;
                case ".mpo":
                    return FILE_CATEGORY.FCMPO;
                case ".thm":
                    return FILE_CATEGORY.FCTHM;
                case ".gpr":
                    return FILE_CATEGORY.FCGPR;
                case ".insp":
                case ".360":
                case ".insv":
                    return FILE_CATEGORY.FC360;
                case ".wav":
                case ".m4a":
                    return FILE_CATEGORY.FCWAV;
                case ".mp4":
                case ".mov":
                case ".lrv":
                case ".lrf":
                case ".3gp":
                    return isVideoFile ? FILE_CATEGORY.FCGPRVIDEO : FILE_CATEGORY.FCVIDEO;
                default:
                    return isVideoFile ? FILE_CATEGORY.FCGPRVIDEO : FILE_CATEGORY.FCRAW;
            }
        }

        /// <summary>
        /// Builds the set of camera types the reconstruction tries. A camera the user chose is
        /// used alone when found types are to be ignored, or when nothing was found; otherwise the
        /// exact detections from the videos count, then the image makers and models, and with no
        /// vote at all the common layouts are tried.
        /// </summary>
        internal void determinePossibleCameraTypes()
        {
            GprCameraType selected = cameraTypeSelectedByUser;
            bool userChose = (int)selected >= 0 && selected != GprCameraType.Unknown;
            cameraTypesDetected.Clear();
            if (userChose && ignoreFoundCameraTypes)
            {
                cameraTypesDetected.Add(selected, 1);
                GC.KeepAlive(this);
                return;
            }
            foreach (KeyValuePair<GprCameraType, int> pair in cameraTypesDetectedExactly)
            {
                cameraTypesDetected[pair.Key] = pair.Value;
            }
            if (cameraTypesDetected.Count == 0)
            {
                foreach (KeyValuePair<GprCameraType, int> pair in cameraTypesDetectedByImages)
                {
                    cameraTypesDetected[pair.Key] = pair.Value;
                }
                foreach (KeyValuePair<string, int> pair in cameraModelsDetected)
                {
                    GprCameraType type = getCameraTypeByImageModel(pair.Key);
                    if (type != GprCameraType.Auto && !cameraTypesDetected.ContainsKey(type))
                    {
                        cameraTypesDetected.Add(type, pair.Value);
                    }
                }
                foreach (KeyValuePair<string, int> pair in cameraMakersDetected)
                {
                    GprCameraType type = getCameraTypeByImageMaker(pair.Key);
                    if (type != GprCameraType.Auto && !cameraTypesDetected.ContainsKey(type))
                    {
                        cameraTypesDetected.Add(type, pair.Value);
                    }
                }
            }
            if (userChose)
            {
                // The user's camera always takes part, ahead of anything found.
                int max = 0;
                foreach (int value in cameraTypesDetected.Values)
                {
                    max = Math.Max(max, value);
                }
                cameraTypesDetected[selected] = max + 1;
            }
            if (cameraTypesDetected.Count == 0)
            {
                needToNotifyAboutUnknownCameraType = !userChose;
                cameraTypesDetected.Add(GprCameraType.Common, 1);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Marks in the sector map the first usedClusters clusters of the file's data, starting
        /// skipBytes into the file. 0 marks nothing.
        /// </summary>
        internal void setFileClustersUsedState(AbstractFile file, int usedClusters, long skipBytes)
        {
            if (usedClusters <= 0 || sectorMap == null || clusterSizeSectors == 0U)
            {
                return;
            }
            AbstractFilePlace place = file.filePlace;
            ulong skipSectors = (ulong)skipBytes / (ulong)sectorSize;
            int left = usedClusters;
            ulong lastCluster = ulong.MaxValue;
            if (place == null || place.size == 0)
            {
                // One contiguous run from the file's start.
                ulong first = file.startBlock + skipSectors;
                for (ulong sector = first; left > 0; sector += clusterSizeSectors)
                {
                    if (sector < clusterStartSector)
                    {
                        continue;
                    }
                    sectorMap.setSect((sector - clusterStartSector) / clusterSizeSectors);
                    left--;
                }
                GC.KeepAlive(this);
                return;
            }
            for (int i = 0; i < place.size && left > 0; i++)
            {
                FileRun run = place.m_block[i];
                if (run.startBlock == ulong.MaxValue)
                {
                    // A sparse run holds no disk clusters.
                    skipSectors = skipSectors > run.blockCount ? skipSectors - run.blockCount : 0UL;
                    continue;
                }
                if (skipSectors >= run.blockCount)
                {
                    skipSectors -= run.blockCount;
                    continue;
                }
                ulong end = run.startBlock + run.blockCount;
                for (ulong sector = run.startBlock + skipSectors; sector < end && left > 0; sector++)
                {
                    if (sector < clusterStartSector)
                    {
                        continue;
                    }
                    ulong cluster = (sector - clusterStartSector) / clusterSizeSectors;
                    if (cluster != lastCluster)
                    {
                        sectorMap.setSect(cluster);
                        lastCluster = cluster;
                        left--;
                    }
                }
                skipSectors = 0UL;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Frame pass over the current cluster: when its data (past the empty bytes) starts with a
        /// chain of length-prefixed H.264 or H.265 NAL units, the cluster is marked in frameMap as
        /// one that continues a video stream.
        /// </summary>
        internal unsafe void test_mp4_frame(ClusterGroupScanner cgs, uint skipBytes)
        {
            byte* data = cgs.currentClusterData();
            if (data == null || frameMap == null)
            {
                return;
            }
            uint size = cgs.currentClusterSize();
            if (skipBytes + 5U > size)
            {
                return;
            }
            if (isNalChainAt(data + skipBytes, size - skipBytes, null))
            {
                ulong block = cgs.currentBlock();
                if (block >= clusterStartSector)
                {
                    frameMap.setSect((block - clusterStartSector) / clusterSizeSectors);
                }
            }
        }

        /// <summary>
        /// True when the bytes start with at least two chained NAL units (4-byte big-endian length
        /// and a valid header), or with one that fills what is left of the buffer.
        /// </summary>
        internal unsafe bool isNalChainAt(byte* p, uint size, bool* h264HeaderTable)
        {
            uint pos = 0U;
            int units = 0;
            while (pos + 5U <= size)
            {
                uint length = (uint)(p[pos] << 24 | p[pos + 1] << 16 | p[pos + 2] << 8 | p[pos + 3]);
                if (length < 2U || length > 0x4000000U)
                {
                    break;
                }
                byte* header = p + pos + 4U;
                bool valid = h264HeaderTable != null ? h264HeaderTable[*header] : h264_getNalUnitType(header) != H264_NAL_UNIT_TYPE.UNSPECIFIED;
                if (!valid && pos + 6U <= size)
                {
                    valid = h265_getNalUnitType(header) != H265_NAL_UNIT_TYPE.INVALID;
                }
                if (!valid)
                {
                    break;
                }
                units++;
                ulong next = pos + 4UL + length;
                if (next >= size)
                {
                    return true;
                }
                pos = (uint)next;
            }
            return units >= 2;
        }

        /// <summary>
        /// Section pass over the current cluster: finds MP4 boxes (with the jump table for their
        /// four-letter types). An ftyp box joins the ftyp groups by its offset inside the cluster
        /// grid and is kept as a not yet used file start; a moov box is kept as not yet used too.
        /// </summary>
        internal unsafe void test_mp4_sect(ClusterGroupScanner cgs, uint skipBytes)
        {
            byte* data = cgs.currentClusterData();
            if (data == null)
            {
                return;
            }
            uint size = cgs.currentClusterSize();
            ulong block = cgs.currentBlock();
            byte* jump = cgs.jumpTable;
            bool* last = cgs.testTable;
            // pos is the index of the last byte of a candidate four-letter type.
            uint pos = skipBytes + 7U;
            while (pos < size)
            {
                byte b = data[pos];
                if (last[b])
                {
                    uint tagStart = pos - 3U;
                    uint type = (uint)(data[tagStart] << 24 | data[tagStart + 1] << 16 | data[tagStart + 2] << 8 | data[tagStart + 3]);
                    if (Array.IndexOf(sectionBoxTypes, type) >= 0)
                    {
                        uint boxSize = (uint)(data[tagStart - 4] << 24 | data[tagStart - 3] << 16 | data[tagStart - 2] << 8 | data[tagStart - 1]);
                        recordSection(type, boxSize, data + tagStart, size - tagStart, block, tagStart);
                    }
                }
                pos += jump[b];
            }
        }

        private unsafe void recordSection(uint type, uint boxSize, byte* tag, uint bytesLeft, ulong block, uint tagOffset)
        {
            ulong boxStart = block * (ulong)sectorSize + tagOffset - 4U;
            if (type == 0x66747970U)
            {
                // ftyp: a small box whose major brand is printable.
                if (boxSize < 16U || boxSize > 512U || bytesLeft < 8U)
                {
                    return;
                }
                for (int i = 4; i < 8; i++)
                {
                    if (tag[i] < 0x20 || tag[i] > 0x7E)
                    {
                        return;
                    }
                }
                SectionGroupInfo info = new SectionGroupInfo(block, (uint)sectorSize, tagOffset);
                lock (sectionLock)
                {
                    if (!diskOffsetNotUsedFtyp.Add(boxStart))
                    {
                        return;
                    }
                    uint key = info.getHash();
                    if (ftypSectionGroups.TryGetValue(key, out SectionGroupInfo group))
                    {
                        group.increaseCount(info);
                    }
                    else
                    {
                        ftypSectionGroups.Add(key, info);
                    }
                    (*(int*)foundSections)++;
                }
            }
            else if (type == 0x6D6F6F76U)
            {
                // moov: at least its mvhd header must fit.
                if (boxSize < 16U)
                {
                    return;
                }
                lock (sectionLock)
                {
                    diskOffsetNotUsedMoov.Add(boxStart);
                    ((int*)foundSections)[1]++;
                }
            }
            else if (type == 0x6D646174U)
            {
                lock (sectionLock)
                {
                    ((int*)foundSections)[2]++;
                }
            }
        }

        /// <summary>
        /// Reports the scan's progress: in stage 1 the cluster being read against all clusters, in
        /// later stages the frames processed against the frames found. Unless forced, a report
        /// is sent at most every 64 clusters or frames.
        /// </summary>
        internal void reportReconstructionProgress(RangeWithGprScanStat range, [MarshalAs(UnmanagedType.U1)] bool force)
        {
            ulong location;
            ulong length;
            if (currentStage <= 1)
            {
                location = currentScannedCluster;
                length = clusterCount;
            }
            else
            {
                location = resTotalFrameProcessed;
                length = resTotalFrameFound;
            }
            if (!force && range == null && (location & 63UL) != 0UL)
            {
                return;
            }
            if (range == null)
            {
                range = new RangeWithGprScanStat(location, length, "", this);
            }
            Scanner.shared.ReportScanProgress(range, force);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Progress of the camera scan: the range plus the scanner, whose stage, sub-stage and current
    /// file the progress text shows.
    /// </summary>
    public class RangeWithGprScanStat : RangeWithStage
    {
        public GprScanner gprScanner;

        public RangeWithGprScanStat(ulong location, ulong length, string stage, GprScanner scanner)
            : base(location, length, stage)
        {
            gprScanner = scanner;
        }
    }
}
