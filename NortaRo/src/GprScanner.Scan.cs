using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
    // The camera scan itself: stage 1 reads the disk cluster by cluster (sections and frames),
    // then the cluster geometry and camera types are settled, and stage 2 rebuilds every video
    // whose start was found, following its clusters across the ones other files took.
    public partial class GprScanner
    {
        // Clusters read per disk read in stage 1.
        private const int clustersPerRead = 256;
        // How far past the last cluster of a file its next cluster is looked for.
        private const ulong nextClusterWindow = 4096UL;

        private string sourcePath;
        private ulong sourceBase;

        // The camera scan in progress; its carvers report the photos' cameras to it.
        internal static GprScanner running;

        /// <summary>The camera scan the carvers work for: the running one, else the Scanner's.</summary>
        internal static GprScanner current
        {
            get { return running ?? Scanner.shared.gprScanner; }
        }

        // Photos, raws and WAVs the carvers found in stage 1.
        private readonly List<AbstractFSObject> carvedFiles = new List<AbstractFSObject>();

        /// <summary>
        /// Scans the disk (a partition, a whole disk or an image) for camera files and puts what it
        /// rebuilds into the session's results. Returns false when the scan was cancelled or the
        /// disk cannot be read.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool scanDisk(DiskInfo disk)
        {
            selectedDisk = disk;
            sectorSize = disk.sectorSize > 0 ? disk.sectorSize : 512;
            blockSize = sectorSize;
            if (!DeepSourceReader.resolve(disk, out sourcePath, out sourceBase))
            {
                Logger.Info("[GoPro]: the disk cannot be read");
                return false;
            }
            // The rebuilt files are read back where this scan reads them, by a restorer of the
            // session under a cookie of its own.
            DBScannerSession session = SessionManager.shared.scan;
            restorerCookie = session != null ? ++session.currentCookie : (byte)1;
            AbstractRestorer.register(restorerCookie, new DDGPRRestorer(sourcePath, sourceBase, (ulong)sectorSize));
            resetStats();
            resetMoovHashes();
            diskOffsetNotUsedFtyp.Clear();
            diskOffsetNotUsedMoov.Clear();
            ftypSectionGroups.Clear();
            suggestedClusterParameters.Clear();
            cameraTypesDetectedExactly.Clear();
            new Span<byte>(foundSections, (int)foundStatisticsSize).Clear();
            carvedFiles.Clear();
            diskOffsetImageSig.Clear();
            diskOffsetWavSig.Clear();
            cameraTypesDetectedByImages.Clear();
            cameraModelsDetected.Clear();
            cameraMakersDetected.Clear();
            DeepSourceReader.sourceDisk = disk;
            running = this;
            try
            {
                bool done = scanDiskStages(disk);
                // Files that could not be rebuilt may come out with another of the suggested
                // cluster layouts.
                needToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams = notReconstructed > 0U && suggestedClusterParameters.Count > 1;
                return done;
            }
            catch (OutOfMemoryException ex)
            {
                innerException = ex;
                needToNotifyAboutMemoryLimitExceeded = true;
                Logger.Info("[GoPro]: memory limit exceeded");
                return false;
            }
            finally
            {
                DeepSourceReader.sourceDisk = null;
                DeepSourceReader.close();
                running = null;
            }
        }

        private unsafe bool scanDiskStages(DiskInfo disk)
        {
            initClusterParameters();

            // Stage 1: sections and frames.
            currentStage = 1;
            currentSubStage = GprScanSubStage.BaseFiles;
            totalStageCount = getStagesCountForCameraType(cameraTypeSelectedByUser);
            if (!scanClusters())
            {
                return false;
            }

            // The geometry the found file starts agree on, unless the user set it.
            settleClusterParameters();

            // Stage 2: rebuild the videos.
            currentStage = 2;
            currentSubStage = GprScanSubStage.ReconstructFile;
            sectorMap?.Dispose();
            sectorMap = new SectorMap();
            sectorMap.initMap(clusterCount);
            markAllNonProcessedSectionClusersAsUsed();
            markAllNonProcessedImageClusersAsUsed();
            // The files the quick scan found stay as they are: their clusters are taken and a
            // rebuilt copy of one of them is not added again.
            if (SessionManager.shared.scan is DBScannerSession && SessionManager.shared.scan.m_resultFiles != null)
            {
                collectQuickScanFiles();
                foreach (AbstractFile existing in quickScanFiles.Values)
                {
                    ulong bytes = getConfirmedSizeForFile(existing);
                    if (bytes == 0UL)
                    {
                        bytes = existing.size;
                    }
                    setFileClustersUsedState(existing, (int)((bytes + clusterSizeBytes - 1UL) / clusterSizeBytes), 0L);
                }
            }
            // The photos, raws and WAVs: into the results, their clusters taken.
            List<AbstractFSObject> pictures = new List<AbstractFSObject>();
            foreach (AbstractFSObject carved in carvedFiles)
            {
                if (carved is AbstractFile picture)
                {
                    addFile2Results(picture, pictures, false, true, 0L);
                }
            }
            if (pictures.Count > 0)
            {
                SessionManager.shared._processList(pictures);
            }
            List<AbstractFSObject> found = new List<AbstractFSObject>();
            rebuildVideos(found);
            // The camera types: the rebuilt videos' own, else what the photos told.
            setDetectedCameraTypes();
            if (found.Count > 0)
            {
                processList(found);
            }
            reportReconstructionProgress(true);
            return !Scanner.shared.isCancelled;
        }

        /// <summary>
        /// The geometry stage 1 reads with: the user's values, else the partition's cluster size,
        /// else the defaults.
        /// </summary>
        private unsafe void initClusterParameters()
        {
            clusterParametersByDefault = false;
            clusterParametersBySelectedPartition = false;
            clusterStartSector = 0U;
            clusterSizeSectors = 0U;
            AbstractFileSystem fs = selectedDisk.fs;
            // The file system's cluster: TSK's block, but for FAT and exFAT (whose TSK blocks are
            // sectors) the boot sector's; fs.blockSize is the sector its file places count in.
            TSK_FS_INFO* tfs = fs != null && !fs.isVirtual ? fs.tskFS() : null;
            uint fsCluster = tfs != null ? Module1.tsk_fs_block_size(tfs) : 0U;
            byte* boot = stackalloc byte[512];
            if (tfs != null && (Module1.tsk_fs_type(tfs) & TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT_DETECT) != 0
                && Module1.tsk_img_read(Module1.tsk_fs_img(tfs), Module1.tsk_fs_offset(tfs), boot, 512) == 512)
            {
                fsCluster = Module1.tsk_fs_type(tfs) == TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXFAT
                    ? (1U << boot[108]) << boot[109] : (uint)(*(ushort*)(boot + 11) * boot[13]);
            }
            if (fsCluster >= sectorSize && fsCluster % sectorSize == 0)
            {
                clusterSizeSectors = (uint)(fsCluster / sectorSize);
                clusterParametersBySelectedPartition = true;
            }
            setDefaultClusterParameters();
            clusterParametersByDefault = !clusterParametersBySelectedPartition;
        }

        /// <summary>
        /// Reads the cluster area in groups of clusters and runs the empty, frame and section
        /// checks on each cluster.
        /// </summary>
        private unsafe bool scanClusters()
        {
            frameMap?.Dispose();
            frameMap = new SectorMap();
            frameMap.initMap(clusterCount);
            // About 16 MiB per read, whole clusters.
            ulong perRead = Math.Max(1UL, Math.Min(clustersPerRead, (16UL << 20) / clusterSizeBytes));
            int groupBytes = (int)(clusterSizeBytes * perRead);
            byte* buffer = (byte*)NativeMemory.AlignedAlloc((nuint)groupBytes, 4096);
            try
            {
                // The photo, raw and WAV carvers read the same data, sector by sector.
                DeepScanner deep = new DeepScanner(sectorSize, 0UL, selectedDisk.size);
                initDeepersList(deep);
                deep.deepersList.Clear();
                deep.deepersList.AddRange(deepersListForJpg);
                deep.deepersList.AddRange(deepersListForMov);
                deep.deepersList.AddRange(deepersListForTiff);
                deep.deepersList.AddRange(deepersListForWav);
                using (deep)
                using (ClusterGroupScanner cgs = new ClusterGroupScanner(this))
                {
                    for (ulong cluster = 0UL; cluster < clusterCount; cluster += perRead)
                    {
                        if (Scanner.shared.isCancelled)
                        {
                            return false;
                        }
                        ulong count = Math.Min(perRead, clusterCount - cluster);
                        ulong firstSector = clusterStartSector + cluster * clusterSizeSectors;
                        int read = DeepSourceReader.read(sourcePath, sourceBase + firstSector * (ulong)sectorSize, buffer, (int)(count * clusterSizeBytes));
                        if (read <= 0)
                        {
                            break;
                        }
                        List<AbstractFSObject> carved = deep.getFilesFrom(buffer, (ulong)read, firstSector, true);
                        if (carved != null)
                        {
                            carvedFiles.AddRange(carved);
                        }
                        cgs.setClustersBuffer(buffer, (ulong)read, firstSector);
                        ulong index = cluster;
                        while (!cgs.isEOF())
                        {
                            currentScannedCluster = index++;
                            cgs.scanCurrentCluster();
                            cgs.nextCluster();
                        }
                        reportReconstructionProgress(false);
                        checkVirtualMemory();
                    }
                    deep.finish();
                }
            }
            finally
            {
                NativeMemory.AlignedFree(buffer);
            }
            return true;
        }

        /// <summary>
        /// Settles the cluster size and start, unless the user set both: with three or more found
        /// file starts, the layout most of them agree on (the first suggestion); with fewer there
        /// is no telling a cluster from a run of them, so the partition's cluster size is kept,
        /// or else the smallest suggested size, which lies on every larger grid, and the start
        /// comes from where the files begin in it. The candidates stay in
        /// SuggestedClusterParameters.
        /// </summary>
        private unsafe void settleClusterParameters()
        {
            Dictionary<uint, Dictionary<uint, SectionGroupInfo>> bySize = null;
            if (ftypSectionGroups.Count > 0)
            {
                bySize = getSectionsForAllClusterSizes();
                setSuggestedClusterParameter(bySize, suggestedClusterParameters);
                suggestedClusterParameters.Sort();
            }
            needToNotifyAboutOtherAvailableClusterParams = suggestedClusterParameters.Count > 1;
            if (suggestedClusterParameters.Count == 0)
            {
                return;
            }
            bool userSize = clusterSizeSectorsSelectedByUser != -1;
            bool userStart = clusterStartSectorSelectedByUser != -1;
            uint size = suggestedClusterParameters[0].size;
            uint start = suggestedClusterParameters[0].start;
            clusterSizeUnsure = false;
            if (*(int*)foundSections < 3)
            {
                clusterSizeUnsure = !userSize && !clusterParametersBySelectedPartition;
                size = clusterSizeUnsure ? 8U : clusterSizeSectors;
                if (bySize.TryGetValue(size, out Dictionary<uint, SectionGroupInfo> groups) && groups.Count > 0)
                {
                    uint bestCount = 0U;
                    foreach (KeyValuePair<uint, SectionGroupInfo> group in groups)
                    {
                        if (group.Value.count > bestCount)
                        {
                            bestCount = group.Value.count;
                            start = (group.Key - 4U) / (uint)sectorSize;
                        }
                    }
                }
            }
            if (!userSize)
            {
                clusterSizeSectors = size;
            }
            if (!userStart)
            {
                clusterStartSector = start;
            }
            if (!userSize || !userStart)
            {
                clusterParametersByDefault = false;
                clusterSizeBytes = (uint)sectorSize * clusterSizeSectors;
                clusterCount = (selectedDisk.size - (ulong)sectorSize * clusterStartSector) / clusterSizeBytes;
            }
            Logger.Info($"[GoPro]: cluster size {clusterSizeSectors} sectors, cluster start sector {clusterStartSector}");
        }

        /// <summary>
        /// Rebuilds a video from every found file start that lies on a cluster start, in disk
        /// order.
        /// </summary>
        private void rebuildVideos(List<AbstractFSObject> found)
        {
            List<ulong> starts = new List<ulong>(diskOffsetNotUsedFtyp);
            starts.Sort();
            ulong areaStart = (ulong)sectorSize * clusterStartSector;
            resTotalFrameFound = (ulong)starts.Count;
            foreach (ulong start in starts)
            {
                if (Scanner.shared.isCancelled)
                {
                    return;
                }
                resTotalFrameProcessed++;
                if (start < areaStart || (start - areaStart) % clusterSizeBytes != 0UL)
                {
                    continue;
                }
                ulong cluster = (start - areaStart) / clusterSizeBytes;
                currentProcessingFileStartBlock = clusterStartSector + cluster * clusterSizeSectors;
                Mp4Rebuild rebuild = null;
                AbstractFile file = null;
                // With an unsure grid, the file's own cluster is looked for from the largest size
                // down: a size larger than the file system's breaks where another file's clusters
                // start, a smaller one only makes the choices less sure.
                foreach (ulong multiple in clusterMultiples())
                {
                    rebuild = new Mp4Rebuild(this, cluster, multiple);
                    try
                    {
                        file = rebuild.run();
                    }
                    catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is IndexOutOfRangeException || ex is ArgumentException)
                    {
                        file = null;
                    }
                    if (file != null)
                    {
                        break;
                    }
                }
                if (file == null)
                {
                    notReconstructed++;
                    notReconstructedFtypOffsets.Add(start);
                    continue;
                }
                diskOffsetNotUsedFtyp.Remove(start);
                foreach (ulong moov in rebuild.usedMoovOffsets)
                {
                    diskOffsetNotUsedMoov.Remove(moov);
                }
                foreach (ulong c in rebuild.chain)
                {
                    for (ulong i = 0UL; i < rebuild.clustersPerStep; i++)
                    {
                        sectorMap.setSect(c + i);
                    }
                }
                highVideoFilesReconstructed++;
                addFile2Results(file, found, true, false, 0L);
                reportReconstructionProgress(false);
                checkVirtualMemory();
            }
        }

        // Set when the cluster size is a guess (few file starts, no size from the user or the
        // partition).
        private bool clusterSizeUnsure;

        /// <summary>
        /// The cluster sizes, in clusters of the scan's grid, a video is rebuilt with: the grid's
        /// own, or when it is a guess every power of two up to 1024 sectors, largest first.
        /// </summary>
        private List<ulong> clusterMultiples()
        {
            List<ulong> multiples = new List<ulong>();
            if (clusterSizeUnsure)
            {
                for (ulong m = 1024UL / Math.Max(1U, clusterSizeSectors); m > 1UL; m >>= 1)
                {
                    multiples.Add(m);
                }
            }
            multiples.Add(1UL);
            return multiples;
        }

        /// <summary>
        /// Keeps, by start sector, the session's files with a camera extension (those the quick
        /// scan found), so addFile2Results skips a file found again.
        /// </summary>
        private void collectQuickScanFiles()
        {
            SessionManager.shared._waitForProcessListFinished();
            foreach (AbstractFSObject item in SessionManager.shared.scan.m_resultFiles.ToArray())
            {
                if (!(item is AbstractFile file) || file.filePlace == null || file.startBlock == ulong.MaxValue)
                {
                    continue;
                }
                string ext = (Module1.gsr(file._fileName) ?? "").ToLowerInvariant();
                if (ext.Length > 1 && processedExtFromQuickScan.Contains(ext + ".", StringComparison.Ordinal))
                {
                    quickScanFiles[file.startBlock] = file;
                }
            }
        }

        /// <summary>
        /// Raises the low-memory notice once the memory left for the scan runs low, unless the
        /// user chose to ignore it.
        /// </summary>
        private void checkVirtualMemory()
        {
            if (!ignoreLowVirtualMemory && !needToNotifyAboutLowVirtualMemory && vma != null && vma.isLowVirtualMemory())
            {
                needToNotifyAboutLowVirtualMemory = true;
                Logger.Info("[GoPro]: low virtual memory");
            }
        }

        /// <summary>Reads count clusters from cluster on; null past the disk's end.</summary>
        internal byte[] readClusters(ulong cluster, ulong count)
        {
            if (count == 1UL)
            {
                return readCluster(cluster);
            }
            if (cluster + count > clusterCount)
            {
                return null;
            }
            byte[] data = new byte[clusterSizeBytes * count];
            if (readDisk((clusterStartSector + cluster * clusterSizeSectors) * (ulong)sectorSize, data, data.Length) != data.Length)
            {
                return null;
            }
            return data;
        }

        /// <summary>Reads one cluster of the cluster area; null past the disk's end.</summary>
        internal unsafe byte[] readCluster(ulong cluster)
        {
            if (cluster >= clusterCount)
            {
                return null;
            }
            byte[] data = new byte[clusterSizeBytes];
            ulong position = sourceBase + (clusterStartSector + cluster * clusterSizeSectors) * (ulong)sectorSize;
            fixed (byte* p = data)
            {
                if (DeepSourceReader.read(sourcePath, position, p, data.Length) != data.Length)
                {
                    return null;
                }
            }
            return data;
        }

        /// <summary>Reads bytes at a byte position of the disk; the count read.</summary>
        internal unsafe int readDisk(ulong position, byte[] buffer, int count)
        {
            fixed (byte* p = buffer)
            {
                return DeepSourceReader.read(sourcePath, sourceBase + position, p, count);
            }
        }

        /// <summary>
        /// Follows one MP4/MOV file from its first cluster: its top-level boxes are read in order,
        /// the moov's sample tables tell where every video frame starts, and each next cluster is
        /// the first free one after the last whose bytes fit what the file must hold there (a NAL
        /// unit length and header at each frame and NAL start). Clusters of other files between
        /// them are skipped. For a file whose moov follows its mdat, the moov is found among the
        /// moov boxes of stage 1 by its place in the cluster grid.
        /// </summary>
        internal sealed class Mp4Rebuild
        {
            private readonly GprScanner gpr;
            // The file's cluster: step clusters of the scan's grid, counted from the file's start
            // (a file starts on a cluster, so its clusters lie on that grid).
            private readonly ulong cs;
            private readonly ulong step;
            internal readonly List<ulong> chain = new List<ulong>();
            private readonly HashSet<ulong> inChain = new HashSet<ulong>();
            internal readonly List<ulong> usedMoovOffsets = new List<ulong>();
            private readonly Dictionary<ulong, byte[]> cache = new Dictionary<ulong, byte[]>();
            // Logical cluster -> physical cluster, for clusters whose place is already known.
            private readonly Dictionary<ulong, ulong> forced = new Dictionary<ulong, ulong>();

            // Video samples (file offset, size), in file order; and whether they are H.265.
            private List<(ulong off, ulong size)> videoSamples;
            private bool hevc;
            private int nalLengthSize = 4;
            private string majorBrand;
            private string firmware;
            private bool moovFirst;
            private ulong mdatStart;
            private ulong mdatEnd;

            internal Mp4Rebuild(GprScanner scanner, ulong firstCluster, ulong clustersPerStep)
            {
                gpr = scanner;
                step = Math.Max(1UL, clustersPerStep);
                cs = scanner.clusterSizeBytes * step;
                chain.Add(firstCluster);
                inChain.Add(firstCluster);
            }

            private byte[] cluster(ulong c)
            {
                if (!cache.TryGetValue(c, out byte[] data))
                {
                    data = gpr.readClusters(c, step);
                    if (cache.Count > 64)
                    {
                        cache.Clear();
                    }
                    cache[c] = data;
                }
                return data;
            }

            /// <summary>Makes the chain cover the file up to logical byte end.</summary>
            private bool ensure(ulong end)
            {
                while ((ulong)chain.Count * cs < end)
                {
                    ulong k = (ulong)chain.Count;
                    ulong next;
                    if (forced.TryGetValue(k, out next))
                    {
                        if (inChain.Contains(next))
                        {
                            return false;
                        }
                    }
                    else if (!chooseNext(k, out next))
                    {
                        return false;
                    }
                    chain.Add(next);
                    inChain.Add(next);
                }
                return true;
            }

            /// <summary>Reads count bytes at a logical offset of the file.</summary>
            private bool read(ulong off, byte[] dst, int count)
            {
                if (!ensure(off + (ulong)count))
                {
                    return false;
                }
                int done = 0;
                while (done < count)
                {
                    ulong pos = off + (ulong)done;
                    byte[] data = cluster(chain[(int)(pos / cs)]);
                    if (data == null)
                    {
                        return false;
                    }
                    int inCluster = (int)(pos % cs);
                    int n = Math.Min(count - done, data.Length - inCluster);
                    Buffer.BlockCopy(data, inCluster, dst, done, n);
                    done += n;
                }
                return true;
            }

            /// <summary>
            /// The next physical cluster for logical cluster k: where k holds checkable frame or
            /// NAL starts, the first free cluster whose bytes pass them; otherwise the first free
            /// cluster that does not start another file.
            /// </summary>
            private bool chooseNext(ulong k, out ulong next)
            {
                List<ulong> expected = expectedNalStarts(k);
                ulong weak = ulong.MaxValue;
                ulong last = chain[chain.Count - 1];
                ulong limit = Math.Min(gpr.clusterCount, last + step + nextClusterWindow * step);
                ulong stride = chain.Count > 1 && last > chain[chain.Count - 2] ? last - chain[chain.Count - 2] : step;
                for (ulong c = last + step; c + step <= limit; c += step)
                {
                    if (inChain.Contains(c) || inUse(c))
                    {
                        continue;
                    }
                    byte[] data = cluster(c);
                    if (data == null)
                    {
                        break;
                    }
                    if (expected.Count > 0)
                    {
                        if (passes(k, data, expected))
                        {
                            next = c;
                            return true;
                        }
                        continue;
                    }
                    if (startsOtherFile(data))
                    {
                        continue;
                    }
                    if (weak == ulong.MaxValue)
                    {
                        weak = c;
                    }
                    // Nothing to check in k itself: the cluster is taken when the free cluster
                    // after it fits what k + 1 must hold (a run of another file's clusters ends
                    // right before the file's own next one). With nothing to check there either
                    // (the file's last cluster), the file keeps the gap its clusters kept so far,
                    // as a camera writing two files in turn leaves it.
                    int verdict = followerFits(k, c, limit);
                    if (verdict > 0 || verdict == 0 && c == last + stride)
                    {
                        next = c;
                        return true;
                    }
                }
                if (weak != ulong.MaxValue)
                {
                    next = weak;
                    return true;
                }
                next = 0UL;
                return false;
            }

            /// <summary>
            /// With c placed as logical cluster k: 1 when the next free cluster after c passes the
            /// NAL starts of k + 1, 0 when k + 1 has none to check, -1 when it fails them.
            /// </summary>
            private int followerFits(ulong k, ulong c, ulong limit)
            {
                chain.Add(c);
                inChain.Add(c);
                try
                {
                    List<ulong> expected = expectedNalStarts(k + 1UL);
                    if (expected.Count == 0)
                    {
                        return 0;
                    }
                    for (ulong c2 = c + step; c2 + step <= limit; c2 += step)
                    {
                        if (inChain.Contains(c2) || inUse(c2))
                        {
                            continue;
                        }
                        byte[] data = cluster(c2);
                        return data != null && passes(k + 1UL, data, expected) ? 1 : -1;
                    }
                    return -1;
                }
                finally
                {
                    chain.RemoveAt(chain.Count - 1);
                    inChain.Remove(c);
                }
            }

            /// <summary>Whether any cluster of the step starting at c is taken.</summary>
            private bool inUse(ulong c)
            {
                for (ulong i = 0UL; i < step; i++)
                {
                    if (gpr.isClusterAlreadyInUse(c + i, true))
                    {
                        return true;
                    }
                }
                return false;
            }

            private bool startsOtherFile(byte[] data)
            {
                if (data.Length >= 8 && data[4] == (byte)'f' && data[5] == (byte)'t' && data[6] == (byte)'y' && data[7] == (byte)'p')
                {
                    return true;
                }
                if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                {
                    return true;
                }
                if (data.Length >= 4 && data[0] == (byte)'R' && data[1] == (byte)'I' && data[2] == (byte)'F' && data[3] == (byte)'F')
                {
                    return true;
                }
                return gpr.ignoreEmptyClusters && new ReadOnlySpan<byte>(data).IndexOfAnyExcept((byte)0) < 0;
            }

            /// <summary>
            /// Logical offsets in cluster k where a NAL unit must start: the frames that start
            /// there, and the next NAL of the frame that runs into it from the clusters before.
            /// </summary>
            private List<ulong> expectedNalStarts(ulong k)
            {
                List<ulong> result = new List<ulong>();
                if (videoSamples == null || videoSamples.Count == 0)
                {
                    return result;
                }
                ulong from = k * cs;
                ulong to = from + cs;
                int i = firstSampleEndingAfter(from);
                for (; i < videoSamples.Count && videoSamples[i].off < to; i++)
                {
                    (ulong off, ulong size) s = videoSamples[i];
                    if (s.off >= from)
                    {
                        result.Add(s.off);
                        continue;
                    }
                    // The frame started before: walk its NAL units through the bytes already
                    // placed.
                    ulong pos = s.off;
                    ulong end = s.off + s.size;
                    byte[] len = new byte[4];
                    while (pos < end && pos + (ulong)nalLengthSize <= from)
                    {
                        if (!read(pos, len, nalLengthSize))
                        {
                            break;
                        }
                        ulong n = nalLength(len);
                        if (n == 0UL)
                        {
                            break;
                        }
                        pos += (ulong)nalLengthSize + n;
                    }
                    if (pos >= from && pos < end && pos < to)
                    {
                        result.Add(pos);
                    }
                }
                return result;
            }

            private int firstSampleEndingAfter(ulong from)
            {
                int lo = 0;
                int hi = videoSamples.Count;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (videoSamples[mid].off + videoSamples[mid].size <= from)
                    {
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid;
                    }
                }
                return lo;
            }

            private ulong nalLength(byte[] b)
            {
                ulong n = 0UL;
                for (int i = 0; i < nalLengthSize; i++)
                {
                    n = (n << 8) | b[i];
                }
                return n;
            }

            /// <summary>
            /// True when every expected NAL start that lies whole in the candidate holds a length
            /// that stays inside its frame and a valid header.
            /// </summary>
            private unsafe bool passes(ulong k, byte[] data, List<ulong> expected)
            {
                ulong from = k * cs;
                int checkedCount = 0;
                foreach (ulong p in expected)
                {
                    int at = (int)(p - from);
                    if (at + nalLengthSize + 2 > data.Length)
                    {
                        continue;
                    }
                    ulong n = 0UL;
                    for (int i = 0; i < nalLengthSize; i++)
                    {
                        n = (n << 8) | data[at + i];
                    }
                    ulong sampleEnd = sampleEndFor(p);
                    if (n < 2UL || p + (ulong)nalLengthSize + n > sampleEnd)
                    {
                        return false;
                    }
                    fixed (byte* h = &data[at + nalLengthSize])
                    {
                        bool valid = hevc ? gpr.h265_getNalUnitType(h) != H265_NAL_UNIT_TYPE.INVALID : gpr.h264_getNalUnitType(h) != H264_NAL_UNIT_TYPE.UNSPECIFIED;
                        if (!valid)
                        {
                            return false;
                        }
                    }
                    checkedCount++;
                }
                return checkedCount > 0 || expected.Count > 0 && !startsOtherFile(data);
            }

            private ulong sampleEndFor(ulong p)
            {
                int i = firstSampleEndingAfter(p);
                if (i < videoSamples.Count && videoSamples[i].off <= p)
                {
                    return videoSamples[i].off + videoSamples[i].size;
                }
                return ulong.MaxValue;
            }

            /// <summary>Walks the file's top-level boxes; returns the rebuilt file or null.</summary>
            internal AbstractFile run()
            {
                byte[] header = new byte[16];
                ulong pos = 0UL;
                bool haveMoov = false;
                bool haveMdat = false;
                while (true)
                {
                    if (haveMoov && haveMdat && !gpr.clusterHoldsMore(this, pos))
                    {
                        break;
                    }
                    if (!read(pos, header, 8))
                    {
                        if (haveMoov && haveMdat)
                        {
                            break;
                        }
                        return null;
                    }
                    ulong size = be32(header, 0);
                    string type = fourcc(header, 4);
                    ulong headerSize = 8UL;
                    if (size == 1UL)
                    {
                        if (!read(pos, header, 16))
                        {
                            return null;
                        }
                        size = be64(header, 8);
                        headerSize = 16UL;
                    }
                    if (!isTopLevelBox(type) || size < headerSize || (pos == 0UL) != (type == "ftyp"))
                    {
                        if (haveMoov && haveMdat)
                        {
                            break;
                        }
                        return null;
                    }
                    if (type == "ftyp")
                    {
                        byte[] brand = new byte[4];
                        read(8UL, brand, 4);
                        majorBrand = fourcc(brand, 0);
                    }
                    else if (type == "moov")
                    {
                        if (!haveMdat)
                        {
                            moovFirst = true;
                        }
                        byte[] moov = new byte[(int)Math.Min(size, 64UL * 1024 * 1024)];
                        if (!read(pos, moov, moov.Length) || !parseMoov(moov))
                        {
                            return null;
                        }
                        haveMoov = true;
                    }
                    else if (type == "mdat")
                    {
                        mdatStart = pos + headerSize;
                        mdatEnd = pos + size;
                        haveMdat = true;
                        if (!haveMoov && !coversLogical(mdatEnd + 8UL) && !findMoovAfterMdat(mdatEnd))
                        {
                            return null;
                        }
                        if (!ensure(mdatEnd))
                        {
                            return null;
                        }
                    }
                    pos += size;
                    if (pos > gpr.maxVideoFileSize())
                    {
                        return null;
                    }
                }
                if (!haveMoov || !haveMdat || videoSamples == null || videoSamples.Count == 0)
                {
                    return null;
                }
                // The chain may hold a cluster read only to look for a box past the end.
                int clusters = (int)((pos + cs - 1UL) / cs);
                while (chain.Count > clusters)
                {
                    inChain.Remove(chain[chain.Count - 1]);
                    chain.RemoveAt(chain.Count - 1);
                }
                return makeFile(pos);
            }

            internal ulong clustersPerStep
            {
                get { return step; }
            }

            internal bool coversLogical(ulong pos)
            {
                return pos < (ulong)chain.Count * cs;
            }

            internal bool isForced(ulong logicalCluster)
            {
                return forced.ContainsKey(logicalCluster);
            }

            private static bool isTopLevelBox(string type)
            {
                switch (type)
                {
                    case "ftyp":
                    case "moov":
                    case "mdat":
                    case "free":
                    case "skip":
                    case "wide":
                    case "uuid":
                    case "udta":
                    case "meta":
                    case "pnot":
                    case "junk":
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// For a file whose moov follows its mdat: the moov box found in stage 1 that sits
            /// where the cluster grid puts the mdat's end, after the file's start. Its cluster and
            /// the ones after it become the file's clusters from there on.
            /// </summary>
            private bool findMoovAfterMdat(ulong moovLogical)
            {
                ulong areaStart = (ulong)gpr.sectorSize * gpr.clusterStartSector;
                ulong fileStart = areaStart + chain[0] * gpr.clusterSizeBytes;
                ulong best = ulong.MaxValue;
                foreach (ulong offset in gpr.diskOffsetNotUsedMoov)
                {
                    if (offset <= fileStart || (offset - fileStart) % cs != moovLogical % cs || offset >= best)
                    {
                        continue;
                    }
                    best = offset;
                }
                if (best == ulong.MaxValue)
                {
                    return false;
                }
                byte[] header = new byte[8];
                if (gpr.readDisk(best, header, 8) != 8 || fourcc(header, 4) != "moov")
                {
                    return false;
                }
                ulong size = be32(header, 0);
                if (size < 16UL || size > 64UL * 1024 * 1024)
                {
                    return false;
                }
                byte[] moov = new byte[(int)size];
                if (gpr.readDisk(best, moov, moov.Length) != moov.Length || !parseMoov(moov))
                {
                    return false;
                }
                ulong physical = (best - moovLogical % cs - areaStart) / gpr.clusterSizeBytes;
                ulong logical = moovLogical / cs;
                ulong lastLogical = (moovLogical + size - 1UL) / cs;
                for (ulong k = logical; k <= lastLogical; k++)
                {
                    forced[k] = physical + (k - logical) * step;
                }
                usedMoovOffsets.Add(best);
                return true;
            }

            /// <summary>
            /// Reads the frame tables of the video track (sizes, chunks, chunk offsets), its codec
            /// and NAL length size, and the camera firmware.
            /// </summary>
            private bool parseMoov(byte[] moov)
            {
                List<(ulong off, ulong size)> best = null;
                bool bestHevc = false;
                int bestLengthSize = 4;
                foreach ((int start, int end) trak in children(moov, 8, moov.Length, "trak"))
                {
                    int mdia = child(moov, trak.start, trak.end, "mdia", out int mdiaEnd);
                    if (mdia < 0)
                    {
                        continue;
                    }
                    int hdlr = child(moov, mdia, mdiaEnd, "hdlr", out int hdlrEnd);
                    if (hdlr < 0 || hdlr + 12 > hdlrEnd || fourcc(moov, hdlr + 8) != "vide")
                    {
                        continue;
                    }
                    int minf = child(moov, mdia, mdiaEnd, "minf", out int minfEnd);
                    int stblEnd = -1;
                    int stbl = minf < 0 ? -1 : child(moov, minf, minfEnd, "stbl", out stblEnd);
                    if (stbl < 0)
                    {
                        continue;
                    }
                    bool isHevc;
                    int lengthSize;
                    if (!readSampleDescription(moov, stbl, stblEnd, out isHevc, out lengthSize))
                    {
                        continue;
                    }
                    List<(ulong off, ulong size)> samples = sampleTable(moov, stbl, stblEnd);
                    if (samples != null && (best == null || samples.Count > best.Count))
                    {
                        best = samples;
                        bestHevc = isHevc;
                        bestLengthSize = lengthSize;
                    }
                }
                if (best == null)
                {
                    return false;
                }
                best.Sort((a, b) => a.off.CompareTo(b.off));
                videoSamples = best;
                hevc = bestHevc;
                nalLengthSize = bestLengthSize;
                int udta = child(moov, 8, moov.Length, "udta", out int udtaEnd);
                if (udta >= 0)
                {
                    int firm = child(moov, udta, udtaEnd, "FIRM", out int firmEnd);
                    if (firm >= 0)
                    {
                        firmware = System.Text.Encoding.ASCII.GetString(moov, firm, firmEnd - firm).TrimEnd('\0', ' ');
                    }
                }
                return true;
            }

            private bool readSampleDescription(byte[] b, int stbl, int stblEnd, out bool isHevc, out int lengthSize)
            {
                isHevc = false;
                lengthSize = 4;
                int stsd = child(b, stbl, stblEnd, "stsd", out int stsdEnd);
                // full box header (4) + entry count (4), then the first entry's size and codec.
                if (stsd < 0 || stsd + 16 > stsdEnd)
                {
                    return false;
                }
                int entry = stsd + 8;
                int entryEnd = Math.Min(stsdEnd, entry + (int)be32(b, entry));
                string codec = fourcc(b, entry + 4);
                switch (codec)
                {
                    case "avc1":
                    case "avc3":
                        isHevc = false;
                        break;
                    case "hvc1":
                    case "hev1":
                        isHevc = true;
                        break;
                    default:
                        return false;
                }
                // The visual sample entry's fixed part is 78 bytes after its 8-byte header.
                int config = child(b, entry + 86, entryEnd, isHevc ? "hvcC" : "avcC", out int configEnd);
                if (config >= 0)
                {
                    int at = isHevc ? config + 21 : config + 4;
                    if (at < configEnd)
                    {
                        lengthSize = (b[at] & 3) + 1;
                    }
                }
                return true;
            }

            private static List<(ulong off, ulong size)> sampleTable(byte[] b, int stbl, int stblEnd)
            {
                int stsz = child(b, stbl, stblEnd, "stsz", out int stszEnd);
                int stsc = child(b, stbl, stblEnd, "stsc", out int stscEnd);
                int stco = child(b, stbl, stblEnd, "stco", out int stcoEnd);
                bool wide = false;
                if (stco < 0)
                {
                    stco = child(b, stbl, stblEnd, "co64", out stcoEnd);
                    wide = true;
                }
                if (stsz < 0 || stsc < 0 || stco < 0 || stsz + 12 > stszEnd || stsc + 8 > stscEnd || stco + 8 > stcoEnd)
                {
                    return null;
                }
                uint fixedSize = (uint)be32(b, stsz + 4);
                int sampleCount = (int)be32(b, stsz + 8);
                int chunkCount = (int)be32(b, stco + 4);
                int stscCount = (int)be32(b, stsc + 4);
                if (sampleCount <= 0 || chunkCount <= 0 || stscCount <= 0)
                {
                    return null;
                }
                List<(ulong off, ulong size)> samples = new List<(ulong off, ulong size)>(sampleCount);
                int sample = 0;
                for (int e = 0; e < stscCount; e++)
                {
                    int at = stsc + 8 + e * 12;
                    if (at + 12 > stscEnd)
                    {
                        return null;
                    }
                    int firstChunk = (int)be32(b, at) - 1;
                    int perChunk = (int)be32(b, at + 4);
                    int lastChunk = e + 1 < stscCount ? (int)be32(b, at + 12) - 1 : chunkCount;
                    for (int chunk = firstChunk; chunk < lastChunk && chunk < chunkCount; chunk++)
                    {
                        int coAt = stco + 8 + chunk * (wide ? 8 : 4);
                        if (coAt + (wide ? 8 : 4) > stcoEnd)
                        {
                            return null;
                        }
                        ulong off = wide ? be64(b, coAt) : be32(b, coAt);
                        for (int s = 0; s < perChunk && sample < sampleCount; s++, sample++)
                        {
                            ulong size = fixedSize;
                            if (fixedSize == 0U)
                            {
                                int szAt = stsz + 12 + sample * 4;
                                if (szAt + 4 > stszEnd)
                                {
                                    return null;
                                }
                                size = be32(b, szAt);
                            }
                            samples.Add((off, size));
                            off += size;
                        }
                    }
                }
                return samples;
            }

            private static IEnumerable<(int start, int end)> children(byte[] b, int from, int to, string type)
            {
                int pos = from;
                while (pos + 8 <= to)
                {
                    long size = (long)be32(b, pos);
                    if (size < 8 || pos + size > to)
                    {
                        yield break;
                    }
                    if (fourcc(b, pos + 4) == type)
                    {
                        yield return (pos + 8, pos + (int)size);
                    }
                    pos += (int)size;
                }
            }

            /// <summary>The first child box of the type: its content start (or -1) and end.</summary>
            private static int child(byte[] b, int from, int to, string type, out int end)
            {
                foreach ((int start, int end) c in children(b, from, to, type))
                {
                    end = c.end;
                    return c.start;
                }
                end = -1;
                return -1;
            }

            private AbstractFile makeFile(ulong size)
            {
                AbstractFilePlace place = new AbstractFilePlace();
                ulong left = size;
                foreach (ulong c in chain)
                {
                    ulong bytes = Math.Min(left, cs);
                    ulong sectors = (bytes + (ulong)gpr.sectorSize - 1UL) / (ulong)gpr.sectorSize;
                    if (bytes == 0UL)
                    {
                        break;
                    }
                    FileRun run = new FileRun();
                    run.startBlock = gpr.clusterStartSector + c * gpr.clusterSizeSectors;
                    run.blockCount = sectors;
                    addFileRunToEnd(place, ref run);
                    left -= bytes;
                }
                DDFile file = new DDFile();
                string ext = majorBrand == "qt  " ? "mov" : "mp4";
                file._fileName = $"\\Video - {place.startBlock}.{ext}";
                file.size = size;
                file.filePlace = place;
                file.fileCategory = (byte)FILE_CATEGORY.FCGPRVIDEO;
                GprCameraType type = GprCameraType.Auto;
                if (firmware != null && firmware.Length >= 7 && goproFirmToCameraType.TryGetValue(firmware.Substring(0, 7), out GprCameraType byFirmware))
                {
                    type = byFirmware;
                }
                else
                {
                    type = moovFirst ? GprCameraType.CommonMoovFirst : GprCameraType.CommonMdatFirst;
                }
                setCameraTypeInfoForVideoFile(file, type);
                setMdatInfoForVideoFile(file, (uint)mdatStart, mdatEnd - mdatStart);
                gpr.setConfirmedSizeForFile(file, size);
                // A file that needed no cluster of another file skipped is whole as it lies.
                bool contiguous = true;
                for (int i = 1; i < chain.Count; i++)
                {
                    if (chain[i] != chain[i - 1] + 1UL)
                    {
                        contiguous = false;
                        break;
                    }
                }
                RecoveryChance.setFileDataIntegrity(file, contiguous ? FS_FILE_DATA_INTEGRITY.FDI_GOOD : FS_FILE_DATA_INTEGRITY.DEFRAGMENTED);
                if (contiguous)
                {
                    gpr.setContinuousChainSignForVideoFile(file);
                }
                return file;
            }

            private static ulong be32(byte[] b, int at)
            {
                return (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
            }

            private static ulong be64(byte[] b, int at)
            {
                return be32(b, at) << 32 | be32(b, at + 4);
            }

            private static string fourcc(byte[] b, int at)
            {
                return System.Text.Encoding.Latin1.GetString(b, at, 4);
            }
        }

        /// <summary>
        /// After the moov and the mdat, another top-level box is only looked for when its header
        /// lies in a cluster the file already holds or was told to hold; a free cluster past the
        /// end is not taken just to look.
        /// </summary>
        private bool clusterHoldsMore(Mp4Rebuild rebuild, ulong pos)
        {
            return rebuild.coversLogical(pos + 8UL) || rebuild.isForced((pos + 7UL) / clusterSizeBytes);
        }

        /// <summary>The largest video file the scan follows.</summary>
        internal ulong maxVideoFileSize()
        {
            return maxFileSize != 0UL ? maxFileSize : selectedDisk.size;
        }
    }
}
