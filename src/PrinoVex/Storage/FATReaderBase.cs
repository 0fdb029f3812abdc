using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    /// <summary>
    /// What the FAT16 and FAT32 readers share: the boot sector (BPB), the file allocation table
    /// (12, 16 or 32 bits an entry), the walk of the directory tree from the root, deleted
    /// entries included, and the sweep of the data area for directory clusters the tree no
    /// longer reaches. Node numbers are the absolute byte offsets of the directory entries; a
    /// folder found only by the sweep takes the offset of its first cluster.
    /// </summary>
    internal abstract class FATReaderBase : FileSystemReaderBase
    {
        #region Variables Declarations

        private const int DirectoryEntrySize = 32;
        private const byte DeletedEntryMarker = 0xE5;
        private const byte AttributeVolumeLabel = 0x08;
        private const byte AttributeDirectory = 0x10;
        private const byte AttributeLongName = 0x0F;
        /// <summary>A directory holds at most 65536 entries.</summary>
        private const long MaxDirectorySize = 65536 * DirectoryEntrySize;
        private const int SweepChunkSize = 1 << 20;

        private long _bytesPerSector;
        private long _bytesPerCluster;
        private long _fatOffset;
        private long _fatSize;
        /// <summary>Fixed root directory of FAT12/16, absolute; its size is 0 on FAT32.</summary>
        private long _rootDirectoryOffset;
        private long _rootDirectorySize;
        private long _rootCluster;
        private long _dataAreaOffset;
        private long _clusterCount;
        private int _fatBits;
        private byte[] _fat;
        /// <summary>Clusters of every directory walked.</summary>
        private HashSet<long> _visitedDirectoryClusters;
        /// <summary>Node number of each walked folder by its first cluster.</summary>
        private Dictionary<long, long> _folderNodeByCluster;
        private Queue<DirectoryToWalk> _liveDirectories;
        private Queue<DirectoryToWalk> _deletedDirectories;
        private int _progress;

        /// <summary>A folder whose entries are still to be read.</summary>
        private class DirectoryToWalk
        {
            public long NodeNumber;
            public long Cluster;
            public bool Deleted;
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected FATReaderBase(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance)
        {
        }

        #region Scanning

        /// <summary>
        /// Reads the boot sector: geometry, a fresh reader id, and the label of the root's
        /// volume-label entry, else of the BPB.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            try
            {
                _currentPartitionInfo = currentPartitionInfo;
                byte[] bootSector;
                if (!ReadBootSector(out bootSector))
                    return false;
                string label = ReadRootVolumeLabel();
                if (label == null)
                {
                    int labelOffset = _fatBits == 32 ? 71 : 43;
                    if (bootSector[labelOffset - 5] == 0x29)
                        label = Encoding.Latin1.GetString(bootSector, labelOffset, 11).Trim();
                    if (label == "NO NAME")
                        label = null;
                }
                SetPartitionInformation(ref currentPartitionInfo, _bytesPerSector, _bytesPerCluster / _bytesPerSector, label);
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Quick scan: the directory tree from the root, deleted entries included.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            return Scan(false);
        }

        /// <summary>
        /// Full scan: the tree, then a sweep of the data area for directory clusters the tree no
        /// longer reaches, keeping the offsets of NTFS "FILE" records met on the way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            return Scan(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Scan(bool isFormattedScan)
        {
            bool result = false;
            try
            {
                _progress = -1;
                BeginScan();
                _strayFileOffsets = new List<long>();
                _visitedDirectoryClusters = new HashSet<long>();
                _folderNodeByCluster = new Dictionary<long, long>();
                _liveDirectories = new Queue<DirectoryToWalk>();
                _deletedDirectories = new Queue<DirectoryToWalk>();
                byte[] bootSector;
                if (ReadBootSector(out bootSector) && _sysStorageReaderInstance.Read(out _fat, _fatOffset, (int)_fatSize))
                {
                    int progressEnd = isFormattedScan ? 10 : 100;
                    if (_rootDirectorySize > 0)
                        WalkDirectory(new long[] { _rootDirectoryOffset }, _rootDirectorySize, RootNodeNumber, false);
                    else
                        WalkDirectory(new DirectoryToWalk { NodeNumber = RootNodeNumber, Cluster = _rootCluster });
                    WalkQueuedDirectories(0, progressEnd);
                    if (isFormattedScan)
                        SweepDataArea();
                    result = !_isStopScan;
                }
                EndScan();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Walks the folders found so far, the live ones before the deleted ones, so that a
        /// deleted folder whose first cluster a live folder took over is not read as itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WalkQueuedDirectories(int progressStart, int progressEnd)
        {
            long walked = 0;
            while (!_isStopScan && (_liveDirectories.Count > 0 || _deletedDirectories.Count > 0))
            {
                WalkDirectory(_liveDirectories.Count > 0 ? _liveDirectories.Dequeue() : _deletedDirectories.Dequeue());
                walked++;
                ReportScanProgress(walked, walked + _liveDirectories.Count + _deletedDirectories.Count, progressStart, progressEnd);
            }
        }

        /// <summary>
        /// Reads a folder in the data area. A live folder follows its cluster chain; a deleted
        /// one, or one whose chain is gone (a formatted volume), is read from its first cluster
        /// on as long as the clusters hold directory entries. A deleted folder is read only when
        /// its first cluster still starts with its "." entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WalkDirectory(DirectoryToWalk directory)
        {
            if (!IsValidCluster(directory.Cluster) || _visitedDirectoryClusters.Contains(directory.Cluster))
                return;
            long maxClusters = Math.Max(1, MaxDirectorySize / _bytesPerCluster);
            List<long> clusters;
            if (!directory.Deleted && NextCluster(_fat, _fatBits, directory.Cluster) != 0)
            {
                clusters = FollowChain(_fat, _fatBits, directory.Cluster, _clusterCount, maxClusters);
            }
            else
            {
                byte[] buffer;
                if (!ReadCluster(directory.Cluster, out buffer) || !IsDotEntry(buffer, 0, 1) || !IsDirectoryCluster(buffer))
                    return;
                clusters = new List<long> { directory.Cluster };
                for (long cluster = directory.Cluster + 1; clusters.Count < maxClusters && IsValidCluster(cluster) && !_visitedDirectoryClusters.Contains(cluster); cluster++)
                {
                    if (!ReadCluster(cluster, out buffer) || buffer[0] == 0 || IsDotEntry(buffer, 0, 1) || !IsDirectoryCluster(buffer))
                        break;
                    clusters.Add(cluster);
                }
            }
            long[] clusterOffsets = new long[clusters.Count];
            for (int i = 0; i < clusters.Count; i++)
            {
                _visitedDirectoryClusters.Add(clusters[i]);
                clusterOffsets[i] = ClusterOffset(clusters[i]);
            }
            _folderNodeByCluster[directory.Cluster] = directory.NodeNumber;
            WalkDirectory(clusterOffsets, _bytesPerCluster, directory.NodeNumber, directory.Deleted);
        }

        /// <summary>
        /// Raises the folders and files of one folder whose entries lie in the given pieces of
        /// the disk (absolute offsets, each pieceSize bytes), and queues its subfolders.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WalkDirectory(long[] pieceOffsets, long pieceSize, long parentNodeNumber, bool isParentDeleted)
        {
            byte[] entries = new byte[pieceOffsets.Length * pieceSize];
            for (int i = 0; i < pieceOffsets.Length; i++)
            {
                byte[] piece;
                _sysStorageReaderInstance.Read(out piece, pieceOffsets[i], (int)pieceSize);
                Buffer.BlockCopy(piece, 0, entries, (int)(i * pieceSize), piece.Length);
            }

            List<byte[]> longNameEntries = new List<byte[]>();
            for (int position = 0; position + DirectoryEntrySize <= entries.Length && !_isStopScan; position += DirectoryEntrySize)
            {
                byte[] entry = new byte[DirectoryEntrySize];
                Buffer.BlockCopy(entries, position, entry, 0, DirectoryEntrySize);
                if (entry[0] == 0)
                    break;
                if (entry[11] == AttributeLongName)
                {
                    if (longNameEntries.Count > 0 && (longNameEntries[0][0] == DeletedEntryMarker) != (entry[0] == DeletedEntryMarker))
                        longNameEntries.Clear();
                    // A live name starts at its last part (0x40); older parts before it belong
                    // to no entry.
                    if (entry[0] != DeletedEntryMarker && (entry[0] & 0x40) != 0)
                        longNameEntries.Clear();
                    longNameEntries.Add(entry);
                    continue;
                }
                if ((entry[11] & AttributeVolumeLabel) != 0 || IsDotEntry(entry, 0, 1) || IsDotEntry(entry, 0, 2))
                {
                    longNameEntries.Clear();
                    continue;
                }

                long nodeNumber = pieceOffsets[position / pieceSize] + position % pieceSize;
                byte firstByte;
                string longName = AssembleLongName(longNameEntries, entry, out firstByte);
                longNameEntries.Clear();
                RaiseEntry(entry, nodeNumber, parentNodeNumber, longName, firstByte, isParentDeleted);
            }
        }

        /// <summary>
        /// Raises the folder or file of one short entry; a folder is queued to be walked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseEntry(byte[] entry, long nodeNumber, long parentNodeNumber, string longName, byte firstByte, bool isParentDeleted)
        {
            bool isDeleted = isParentDeleted || entry[0] == DeletedEntryMarker;
            string shortName = GetShortName(entry, firstByte);
            string name = longName ?? shortName;
            long startCluster = EntryCluster(entry, _fatBits);
            DateTime created = ToDateTime(BitConverter.ToUInt16(entry, 16), BitConverter.ToUInt16(entry, 14), entry[13]);
            DateTime lastAccess = ToDateTime(BitConverter.ToUInt16(entry, 18), 0, 0);
            DateTime modified = ToDateTime(BitConverter.ToUInt16(entry, 24), BitConverter.ToUInt16(entry, 22), 0);

            if ((entry[11] & AttributeDirectory) != 0)
            {
                SysFolder folder = NewFolder(nodeNumber, parentNodeNumber, name);
                folder.ShortName = shortName;
                folder.Attributes = entry[11];
                folder.Deleted = isDeleted;
                folder.Created = created;
                folder.Modified = modified;
                folder.LastAccess = lastAccess;
                RaiseItem(folder);
                DirectoryToWalk directory = new DirectoryToWalk { NodeNumber = nodeNumber, Cluster = startCluster, Deleted = isDeleted };
                (isDeleted ? _deletedDirectories : _liveDirectories).Enqueue(directory);
                return;
            }

            SysFile file = NewFile(nodeNumber, parentNodeNumber, name);
            file.ShortName = shortName;
            file.Attributes = entry[11];
            file.Deleted = isDeleted;
            file.Created = created;
            file.Modified = modified;
            file.LastAccess = lastAccess;
            file.ActualSize = BitConverter.ToUInt32(entry, 28);
            file.IsDataResident = false;
            List<DataRunAttribute> dataRuns = new List<DataRunAttribute>();
            long clustersNeeded = (file.ActualSize + _bytesPerCluster - 1) / _bytesPerCluster;
            foreach (long cluster in FileClusters(_fat, _fatBits, startCluster, clustersNeeded, _clusterCount, isDeleted))
                AddDataRun(dataRuns, ClusterOffset(cluster), _bytesPerCluster);
            foreach (DataRunAttribute dataRun in dataRuns)
                file.SizeOnDisk += dataRun.ClusterLength;
            file.VMReaderStream = dataRuns;
            RaiseItem(file);
        }

        /// <summary>
        /// Reads the data area cluster by cluster: keeps the offset of every sector that starts
        /// an NTFS "FILE" record, and collects the first clusters of folders (a "." entry naming
        /// the cluster itself, then ".." naming the parent) that the tree did not reach. Those
        /// are walked afterwards, a parent before its subfolders, under their parent when it was
        /// walked, else under the Orphan-Folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SweepDataArea()
        {
            Dictionary<long, long> parentByCluster = new Dictionary<long, long>();
            List<long> foundClusters = new List<long>();
            long clustersPerChunk = Math.Max(1, SweepChunkSize / _bytesPerCluster);
            for (long firstCluster = 2; firstCluster < _clusterCount + 2 && !_isStopScan; firstCluster += clustersPerChunk)
            {
                long chunkClusters = Math.Min(clustersPerChunk, _clusterCount + 2 - firstCluster);
                byte[] chunk;
                if (!_sysStorageReaderInstance.Read(out chunk, ClusterOffset(firstCluster), (int)(chunkClusters * _bytesPerCluster)))
                    break;
                for (int sector = 0; sector + 4 <= chunk.Length; sector += (int)_bytesPerSector)
                {
                    if (chunk[sector] == 'F' && chunk[sector + 1] == 'I' && chunk[sector + 2] == 'L' && chunk[sector + 3] == 'E')
                        _strayFileOffsets.Add(ClusterOffset(firstCluster) + sector);
                }
                for (long i = 0; i < chunkClusters && (i + 1) * _bytesPerCluster <= chunk.Length; i++)
                {
                    long cluster = firstCluster + i;
                    int position = (int)(i * _bytesPerCluster);
                    if (_bytesPerCluster >= 2 * DirectoryEntrySize && !_visitedDirectoryClusters.Contains(cluster) && IsDotEntry(chunk, position, 1)
                        && EntryCluster(chunk, position, _fatBits) == cluster && IsDotEntry(chunk, position + DirectoryEntrySize, 2))
                    {
                        foundClusters.Add(cluster);
                        parentByCluster[cluster] = EntryCluster(chunk, position + DirectoryEntrySize, _fatBits);
                    }
                }
                ReportScanProgress(firstCluster - 2 + chunkClusters, _clusterCount, 10, 95);
            }

            for (int i = 0; i < foundClusters.Count && !_isStopScan; i++)
            {
                while (!_isStopScan && !_visitedDirectoryClusters.Contains(foundClusters[i]))
                {
                    // Climbs to the highest folder of the chain not walked yet.
                    long top = foundClusters[i];
                    HashSet<long> seen = new HashSet<long> { top };
                    long parent;
                    while (parentByCluster.TryGetValue(top, out parent) && parentByCluster.ContainsKey(parent) && !_visitedDirectoryClusters.Contains(parent) && seen.Add(parent))
                        top = parent;
                    long parentNodeNumber;
                    if (!_folderNodeByCluster.TryGetValue(parentByCluster[top], out parentNodeNumber))
                        parentNodeNumber = OrphanNodeNumber;
                    long nodeNumber = ClusterOffset(top);
                    SysFolder folder = NewFolder(nodeNumber, parentNodeNumber, "Folder" + top);
                    RaiseItem(folder);
                    WalkDirectory(new DirectoryToWalk { NodeNumber = nodeNumber, Cluster = top });
                    WalkQueuedDirectories(95, 95);
                    // A folder that could not be read counts as walked, so the climb ends.
                    _visitedDirectoryClusters.Add(top);
                }
                ReportScanProgress(i + 1, foundClusters.Count, 95, 100);
            }
        }

        #endregion

        #region Boot sector and FAT

        /// <summary>
        /// Reads the BPB at the partition's offset and sets the geometry; false when the sector
        /// holds no FAT boot sector.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadBootSector(out byte[] bootSector)
        {
            if (!_sysStorageReaderInstance.Read(out bootSector, _currentPartitionInfo.Offset, 512) || bootSector.Length < 512)
                return false;
            long bytesPerSector = BitConverter.ToUInt16(bootSector, 11);
            long sectorsPerCluster = bootSector[13];
            long reservedSectors = BitConverter.ToUInt16(bootSector, 14);
            long numberOfFats = bootSector[16];
            long rootEntries = BitConverter.ToUInt16(bootSector, 17);
            long totalSectors = BitConverter.ToUInt16(bootSector, 19);
            long fatSectors = BitConverter.ToUInt16(bootSector, 22);
            if (totalSectors == 0)
                totalSectors = BitConverter.ToUInt32(bootSector, 32);
            bool isFat32 = fatSectors == 0;
            if (isFat32)
                fatSectors = BitConverter.ToUInt32(bootSector, 36);
            long rootSectors = (rootEntries * DirectoryEntrySize + bytesPerSector - 1) / Math.Max(1, bytesPerSector);
            long dataSector = reservedSectors + numberOfFats * fatSectors + rootSectors;
            if (bytesPerSector < 512 || bytesPerSector > 4096 || (bytesPerSector & (bytesPerSector - 1)) != 0 || sectorsPerCluster == 0
                || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0 || reservedSectors == 0 || numberOfFats == 0 || fatSectors == 0
                || totalSectors <= dataSector || fatSectors * bytesPerSector > int.MaxValue)
            {
                LoggerInstance.Error("No FAT boot sector at " + _currentPartitionInfo.Offset);
                return false;
            }

            _bytesPerSector = bytesPerSector;
            _bytesPerCluster = bytesPerSector * sectorsPerCluster;
            _fatOffset = _currentPartitionInfo.Offset + reservedSectors * bytesPerSector;
            _fatSize = fatSectors * bytesPerSector;
            _rootDirectoryOffset = _fatOffset + numberOfFats * _fatSize;
            _rootDirectorySize = rootSectors * bytesPerSector;
            _rootCluster = isFat32 ? BitConverter.ToUInt32(bootSector, 44) : 0;
            _dataAreaOffset = _currentPartitionInfo.Offset + dataSector * bytesPerSector;
            _clusterCount = (totalSectors - dataSector) / sectorsPerCluster;
            _fatBits = isFat32 ? 32 : _clusterCount < 4085 ? 12 : 16;
            return true;
        }

        /// <summary>
        /// Name of the volume-label entry in the root folder's first cluster (FAT32) or first
        /// sector (FAT12/16); null when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadRootVolumeLabel()
        {
            byte[] entries;
            if (!_sysStorageReaderInstance.Read(out entries, _rootDirectorySize > 0 ? _rootDirectoryOffset : ClusterOffset(_rootCluster), (int)Math.Min(_rootDirectorySize > 0 ? _rootDirectorySize : _bytesPerCluster, MaxDirectorySize)))
                return null;
            for (int position = 0; position + DirectoryEntrySize <= entries.Length && entries[position] != 0; position += DirectoryEntrySize)
            {
                if (entries[position] != DeletedEntryMarker && entries[position + 11] != AttributeLongName && (entries[position + 11] & AttributeVolumeLabel) != 0)
                    return Encoding.Latin1.GetString(entries, position, 11).Trim();
            }
            return null;
        }

        /// <summary>
        /// The FAT entry of a cluster: 0 free, a bad-cluster or end-of-chain mark, or the next
        /// cluster. FAT12 packs two entries in three bytes. An entry past the table reads as free.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long NextCluster(byte[] fat, int fatBits, long cluster)
        {
            long position = fatBits == 12 ? cluster + cluster / 2 : cluster * fatBits / 8;
            if (cluster < 0 || position + fatBits / 8 > fat.Length || (fatBits == 12 && position + 2 > fat.Length))
                return 0;
            if (fatBits == 12)
            {
                int value = BitConverter.ToUInt16(fat, (int)position);
                return (cluster & 1) != 0 ? value >> 4 : value & 0xFFF;
            }
            if (fatBits == 16)
                return BitConverter.ToUInt16(fat, (int)position);
            return BitConverter.ToUInt32(fat, (int)position) & 0x0FFFFFFF;
        }

        /// <summary>
        /// Follows a cluster chain from its first cluster, at most maxClusters long. It ends at
        /// the end-of-chain mark, at a free or bad cluster, or at a value that is no cluster.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<long> FollowChain(byte[] fat, int fatBits, long startCluster, long clusterCount, long maxClusters)
        {
            List<long> clusters = new List<long>();
            long cluster = startCluster;
            while (cluster >= 2 && cluster < clusterCount + 2 && clusters.Count < Math.Min(maxClusters, clusterCount))
            {
                clusters.Add(cluster);
                // Bad (...7) and end marks (...8 to ...F) are past the last cluster number.
                cluster = NextCluster(fat, fatBits, cluster);
            }
            return clusters;
        }

        /// <summary>
        /// The clusters of a file of clusterLength clusters. A deleted file, or one whose first
        /// cluster is free in the FAT (a formatted volume), is taken as the contiguous clusters
        /// from its first cluster, as recovery tools do; any other file follows its chain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<long> FileClusters(byte[] fat, int fatBits, long startCluster, long clusterLength, long clusterCount, bool isDeleted)
        {
            if (isDeleted || NextCluster(fat, fatBits, startCluster) == 0)
            {
                List<long> clusters = new List<long>();
                for (long cluster = startCluster; cluster >= 2 && cluster < clusterCount + 2 && clusters.Count < clusterLength; cluster++)
                    clusters.Add(cluster);
                return clusters;
            }
            return FollowChain(fat, fatBits, startCluster, clusterCount, clusterLength);
        }

        #endregion

        #region Directory entries

        /// <summary>
        /// The long (VFAT) name of a short entry from the long-name entries read before it, in
        /// disk order; null when they do not make its name. A live name needs its parts numbered
        /// down to 1 from the last one (0x40) and the checksum of the short name. A deleted one
        /// has lost the numbers and the short name's first byte: firstByte is then the byte that
        /// makes the checksum match, or 0 when no long name fits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string AssembleLongName(List<byte[]> longNameEntries, byte[] shortEntry, out byte firstByte)
        {
            bool isDeleted = shortEntry[0] == DeletedEntryMarker;
            firstByte = isDeleted ? (byte)0 : shortEntry[0];
            if (longNameEntries.Count == 0 || longNameEntries.Count > 20)
                return null;
            byte checksum = longNameEntries[0][13];
            for (int i = 0; i < longNameEntries.Count; i++)
            {
                byte[] part = longNameEntries[i];
                if (part[13] != checksum || (isDeleted ? part[0] != DeletedEntryMarker : (part[0] & 0x1F) != longNameEntries.Count - i))
                    return null;
            }
            byte[] shortName = new byte[11];
            Buffer.BlockCopy(shortEntry, 0, shortName, 0, 11);
            if (isDeleted)
            {
                for (int candidate = 0x21; candidate < 0x100 && firstByte == 0; candidate++)
                {
                    shortName[0] = (byte)candidate;
                    if (candidate != DeletedEntryMarker && ShortNameChecksum(shortName) == checksum && (candidate < 'a' || candidate > 'z')
                        && !"\"*+,./:;<=>?[\\]|".Contains((char)candidate))
                        firstByte = (byte)candidate;
                }
                if (firstByte == 0)
                    return null;
            }
            else if ((longNameEntries[0][0] & 0x40) == 0 || ShortNameChecksum(shortName) != checksum)
            {
                return null;
            }

            StringBuilder name = new StringBuilder();
            for (int i = longNameEntries.Count - 1; i >= 0; i--)
            {
                foreach (int offset in new[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 })
                {
                    char c = (char)BitConverter.ToUInt16(longNameEntries[i], offset);
                    if (c == '\0')
                        return name.ToString();
                    name.Append(c);
                }
            }
            return name.ToString();
        }

        /// <summary>
        /// The checksum of an 8.3 name that its long-name entries carry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte ShortNameChecksum(byte[] shortName)
        {
            byte sum = 0;
            for (int i = 0; i < 11; i++)
                sum = (byte)(((sum & 1) << 7) + (sum >> 1) + shortName[i]);
            return sum;
        }

        /// <summary>
        /// The 8.3 name, with the lower-case flags of byte 12; firstByte replaces the first byte
        /// (a deleted entry's 0xE5), "_" when it is 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetShortName(byte[] entry, byte firstByte)
        {
            byte[] name = new byte[11];
            Buffer.BlockCopy(entry, 0, name, 0, 11);
            name[0] = firstByte == 0 ? (byte)'_' : firstByte == 0x05 ? DeletedEntryMarker : firstByte;
            string baseName = Encoding.Latin1.GetString(name, 0, 8).TrimEnd(' ');
            string extension = Encoding.Latin1.GetString(name, 8, 3).TrimEnd(' ');
            if ((entry[12] & 0x08) != 0)
                baseName = baseName.ToLowerInvariant();
            if ((entry[12] & 0x10) != 0)
                extension = extension.ToLowerInvariant();
            return extension.Length > 0 ? baseName + "." + extension : baseName;
        }

        /// <summary>
        /// A FAT date and time (and 10 ms units) as a DateTime; MinValue when there is none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DateTime ToDateTime(int date, int time, int tenMilliseconds)
        {
            if (date == 0)
                return DateTime.MinValue;
            try
            {
                return new DateTime(1980 + (date >> 9), (date >> 5) & 0x0F, date & 0x1F, time >> 11, (time >> 5) & 0x3F, (time & 0x1F) * 2).AddMilliseconds(tenMilliseconds * 10);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// True when the entry at position is "." (dots 1) or ".." (dots 2) of a folder.
        /// </summary>
        private static bool IsDotEntry(byte[] entries, int position, int dots)
        {
            if (position + DirectoryEntrySize > entries.Length || (entries[position + 11] & AttributeDirectory) == 0 || entries[position + 11] == AttributeLongName)
                return false;
            for (int i = 0; i < 11; i++)
            {
                if (entries[position + i] != (i < dots ? '.' : ' '))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when a cluster holds only well-formed directory entries up to its end or its
        /// first free entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsDirectoryCluster(byte[] entries)
        {
            for (int position = 0; position + DirectoryEntrySize <= entries.Length && entries[position] != 0; position += DirectoryEntrySize)
            {
                byte attributes = entries[position + 11];
                if (attributes == AttributeLongName)
                {
                    if (entries[position + 12] != 0 || BitConverter.ToUInt16(entries, position + 26) != 0)
                        return false;
                    continue;
                }
                if ((attributes & 0xC0) != 0 || EntryCluster(entries, position, _fatBits) >= _clusterCount + 2)
                    return false;
                for (int i = 1; i < 11; i++)
                {
                    if (entries[position + i] < 0x20)
                        return false;
                }
            }
            return true;
        }

        private static long EntryCluster(byte[] entry, int fatBits)
        {
            return EntryCluster(entry, 0, fatBits);
        }

        /// <summary>
        /// First cluster of an entry: the low word, and on FAT32 the high word.
        /// </summary>
        private static long EntryCluster(byte[] entries, int position, int fatBits)
        {
            long cluster = BitConverter.ToUInt16(entries, position + 26);
            if (fatBits == 32)
                cluster |= (long)BitConverter.ToUInt16(entries, position + 20) << 16;
            return cluster;
        }

        #endregion

        #region Helpers

        private bool IsValidCluster(long cluster)
        {
            return cluster >= 2 && cluster < _clusterCount + 2;
        }

        /// <summary>
        /// Absolute byte offset of a cluster in the disk source.
        /// </summary>
        private long ClusterOffset(long cluster)
        {
            return _dataAreaOffset + (cluster - 2) * _bytesPerCluster;
        }

        private bool ReadCluster(long cluster, out byte[] buffer)
        {
            return _sysStorageReaderInstance.Read(out buffer, ClusterOffset(cluster), (int)_bytesPerCluster) && buffer.Length == _bytesPerCluster;
        }

        /// <summary>
        /// Reports done / total as progress between from and to percent, never going back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReportScanProgress(long done, long total, int from, int to)
        {
            int percentage = from + (int)((to - from) * Math.Min(done, total) / Math.Max(1, total));
            if (percentage > _progress)
            {
                _progress = percentage;
                ReportProgress(percentage, 100);
            }
        }

        #endregion
    }
}
