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
    /// Reads an exFAT volume: the boot sector, then the directory tree from the root cluster.
    /// Each file or folder is an entry set: a file entry (0x85), a stream-extension entry (0xC0)
    /// and file-name entries (0xC1), guarded by the set's checksum; a set with the in-use bits
    /// clear (0x05, 0x40, 0x41) is a deleted item. Node numbers are the absolute byte offsets of
    /// the file entries; data lies in the cluster heap, contiguous (NoFatChain) or chained in the
    /// FAT, and is handed over as data runs with absolute byte offsets.
    /// </summary>
    internal class exFATReader : FileSystemReaderBase
    {
        #region Variables Declarations

        private const byte FileEntryType = 0x85;
        private const byte StreamExtensionEntryType = 0xC0;
        private const byte FileNameEntryType = 0xC1;
        private const byte VolumeLabelEntryType = 0x83;
        private const byte InUseBit = 0x80;
        private const int EntrySize = 32;
        private const int DirectoryAttribute = 0x10;
        /// <summary>GeneralSecondaryFlags bit of the stream extension: the data is contiguous and the FAT is not used.</summary>
        private const byte NoFatChainFlag = 0x02;
        private const int FatBlockSize = 4096;

        private long _bytesPerSector;
        private long _bytesPerCluster;
        /// <summary>Absolute byte offset of the FAT in the image.</summary>
        private long _fatOffset;
        /// <summary>Absolute byte offset of cluster 2, the start of the cluster heap.</summary>
        private long _clusterHeapOffset;
        private long _clusterCount;
        private long _rootCluster;
        private long _volumeLength;
        private byte[] _fatBlock;
        private long _fatBlockOffset;
        /// <summary>Clusters read as directories during the scan.</summary>
        private HashSet<long> _directoryClusters;
        private Queue<EntrySet> _directoriesInUse;
        private Queue<EntrySet> _deletedDirectories;
        private int _lastTreePercentage;

        #endregion

        /// <summary>
        /// One file or folder as its entry set tells it.
        /// </summary>
        internal class EntrySet
        {
            public string Name;
            public int Attributes;
            public bool Deleted;
            public bool NoFatChain;
            public long FirstCluster;
            public long ValidDataLength;
            /// <summary>Size in bytes; -1 for the root, whose FAT chain alone gives its length.</summary>
            public long DataLength;
            public DateTime Created;
            public DateTime Modified;
            public DateTime LastAccess;
            /// <summary>Number of 32-byte entries in the set.</summary>
            public int EntryCount;
            public long NodeNumber;

            public bool IsDirectory
            {
                get { return (Attributes & DirectoryAttribute) != 0; }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public exFATReader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance)
        {
        }

        protected override string FileSystemName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return "exFAT"; }
        }

        #region Scanning

        /// <summary>
        /// Reads the boot sector and the volume label entry of the root; gives the partition a
        /// fresh reader id, its geometry, label and letter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            try
            {
                _currentPartitionInfo = currentPartitionInfo;
                if (!ReadBootSector())
                    return false;
                if (currentPartitionInfo.TotalSpace <= 0)
                {
                    currentPartitionInfo.TotalSpace = _volumeLength;
                    currentPartitionInfo.TotalSpace_KB = _volumeLength / 1024;
                    currentPartitionInfo.TotalSpace_MB = currentPartitionInfo.TotalSpace_KB / 1024;
                    currentPartitionInfo.TotalSpace_GB = currentPartitionInfo.TotalSpace_MB / 1024;
                }
                SetPartitionInformation(ref currentPartitionInfo, _bytesPerSector, _bytesPerCluster / _bytesPerSector, ReadVolumeLabel());
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("exFAT GetPartitionInformation: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Quick scan: the directory tree from the root, deleted entry sets included.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            return Scan(false);
        }

        /// <summary>
        /// Full scan: the directory tree, then a sweep of the cluster heap for directory clusters
        /// the tree no longer reaches (their items go under the Orphan-Folder) and for NTFS
        /// "FILE" records left from an earlier format.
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
                BeginScan();
                _strayFileOffsets = new List<long>();
                _directoryClusters = new HashSet<long>();
                _directoriesInUse = new Queue<EntrySet>();
                _deletedDirectories = new Queue<EntrySet>();
                _lastTreePercentage = 0;
                if (ReadBootSector())
                {
                    EntrySet root = new EntrySet();
                    root.FirstCluster = _rootCluster;
                    root.DataLength = -1;
                    root.NodeNumber = RootNodeNumber;
                    _directoriesInUse.Enqueue(root);
                    ScanDirectories(isFormattedScan ? 10 : 100);
                    if (isFormattedScan)
                        SweepClusterHeap();
                    result = !_isStopScan;
                }
                EndScan();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("exFAT scan: " + ex);
            }
            return result;
        }

        /// <summary>
        /// Walks the queued directories, those in use first, so a deleted folder whose clusters
        /// were reused cannot claim them before the folder now holding them. Progress runs up to
        /// share percent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanDirectories(int share)
        {
            long done = 0;
            while (!_isStopScan && (_directoriesInUse.Count > 0 || _deletedDirectories.Count > 0))
            {
                EntrySet directory = _directoriesInUse.Count > 0 ? _directoriesInUse.Dequeue() : _deletedDirectories.Dequeue();
                List<long> clusters = GetClusters(directory);
                if (clusters.Count > 0 && !_directoryClusters.Contains(clusters[0]))
                {
                    byte[] buffer = new byte[clusters.Count * _bytesPerCluster];
                    for (int i = 0; i < clusters.Count; i++)
                    {
                        _directoryClusters.Add(clusters[i]);
                        byte[] clusterBuffer;
                        _sysStorageReaderInstance.Read(out clusterBuffer, ClusterOffset(clusters[i]), (int)_bytesPerCluster);
                        Array.Copy(clusterBuffer, 0, buffer, i * _bytesPerCluster, clusterBuffer.Length);
                    }
                    ProcessDirectory(buffer, clusters, directory.NodeNumber);
                }
                done++;
                int percentage = (int)(done * share / (done + _directoriesInUse.Count + _deletedDirectories.Count));
                if (percentage > _lastTreePercentage)
                    ReportProgress(percentage, 100);
                _lastTreePercentage = Math.Max(_lastTreePercentage, percentage);
            }
        }

        /// <summary>
        /// Raises the entry sets of one directory's clusters (read into buffer, in order) and
        /// queues its folders. It ends at the end-of-directory entry (type 0).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcessDirectory(byte[] buffer, List<long> clusters, long parentNodeNumber)
        {
            int position = 0;
            while (position + EntrySize <= buffer.Length && buffer[position] != 0 && !_isStopScan)
            {
                EntrySet entry = ParseEntrySet(buffer, position);
                if (entry == null)
                {
                    position += EntrySize;
                    continue;
                }
                entry.NodeNumber = ClusterOffset(clusters[(int)(position / _bytesPerCluster)]) + position % _bytesPerCluster;
                if (entry.IsDirectory)
                {
                    SysFolder folder = NewFolder(entry.NodeNumber, parentNodeNumber, entry.Name);
                    folder.Attributes = entry.Attributes;
                    folder.Deleted = entry.Deleted;
                    folder.Created = entry.Created;
                    folder.Modified = entry.Modified;
                    folder.LastAccess = entry.LastAccess;
                    RaiseItem(folder);
                    (entry.Deleted ? _deletedDirectories : _directoriesInUse).Enqueue(entry);
                }
                else
                {
                    SysFile file = NewFile(entry.NodeNumber, parentNodeNumber, entry.Name);
                    file.Attributes = entry.Attributes;
                    file.Deleted = entry.Deleted;
                    file.Created = entry.Created;
                    file.Modified = entry.Modified;
                    file.LastAccess = entry.LastAccess;
                    file.ActualSize = entry.DataLength;
                    file.SizeOnDisk = (entry.DataLength + _bytesPerCluster - 1) / _bytesPerCluster * _bytesPerCluster;
                    file.IsDataResident = false;
                    file.VMReaderStream = GetDataRuns(entry);
                    RaiseItem(file);
                }
                position += entry.EntryCount * EntrySize;
            }
        }

        /// <summary>
        /// Reads every cluster of the heap the tree did not reach as a directory: keeps the
        /// absolute offsets of sectors starting with an NTFS "FILE" record, and raises the entry
        /// sets of lost directory clusters under the Orphan-Folder, with the folders they lead to.
        /// Progress runs from 10 to 100 percent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SweepClusterHeap()
        {
            long clustersPerRead = Math.Max(1, (1 << 20) / _bytesPerCluster);
            for (long first = 2; first < _clusterCount + 2 && !_isStopScan; first += clustersPerRead)
            {
                byte[] buffer;
                if (!_sysStorageReaderInstance.Read(out buffer, ClusterOffset(first), (int)(Math.Min(clustersPerRead, _clusterCount + 2 - first) * _bytesPerCluster)))
                    break;
                for (long i = 0; (i + 1) * _bytesPerCluster <= buffer.Length && !_isStopScan; i++)
                {
                    long cluster = first + i;
                    if (_directoryClusters.Contains(cluster))
                        continue;
                    for (long sector = i * _bytesPerCluster; sector < (i + 1) * _bytesPerCluster; sector += _bytesPerSector)
                    {
                        if (buffer[sector] == 'F' && buffer[sector + 1] == 'I' && buffer[sector + 2] == 'L' && buffer[sector + 3] == 'E')
                            _strayFileOffsets.Add(ClusterOffset(first) + sector);
                    }
                    _directoryClusters.Add(cluster);
                    byte[] clusterBuffer = new byte[_bytesPerCluster];
                    Array.Copy(buffer, i * _bytesPerCluster, clusterBuffer, 0, _bytesPerCluster);
                    ProcessDirectory(clusterBuffer, new List<long> { cluster }, OrphanNodeNumber);
                    ScanDirectories(0);
                }
                ReportProgress(10 + 90 * (first - 2) / Math.Max(1, _clusterCount), 100);
            }
        }

        #endregion

        #region exFAT Structures

        /// <summary>
        /// Reads the geometry from the exFAT boot sector at the partition's offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadBootSector()
        {
            byte[] bootSector;
            if (!_sysStorageReaderInstance.Read(out bootSector, PartitionOffset, 512) || bootSector.Length < 512 || Encoding.ASCII.GetString(bootSector, 3, 8) != "EXFAT   ")
                return false;
            int bytesPerSectorShift = bootSector[108];
            int sectorsPerClusterShift = bootSector[109];
            // The exFAT ranges: sectors of 512 to 4096 bytes, clusters up to 32 MiB.
            if (bytesPerSectorShift < 9 || bytesPerSectorShift > 12 || bytesPerSectorShift + sectorsPerClusterShift > 25)
                return false;
            _bytesPerSector = 1L << bytesPerSectorShift;
            _bytesPerCluster = _bytesPerSector << sectorsPerClusterShift;
            _volumeLength = BitConverter.ToInt64(bootSector, 72) * _bytesPerSector;
            _fatOffset = PartitionOffset + BitConverter.ToUInt32(bootSector, 80) * _bytesPerSector;
            _clusterHeapOffset = PartitionOffset + BitConverter.ToUInt32(bootSector, 88) * _bytesPerSector;
            _clusterCount = BitConverter.ToUInt32(bootSector, 92);
            _rootCluster = BitConverter.ToUInt32(bootSector, 96);
            _fatBlock = null;
            return true;
        }

        /// <summary>
        /// The volume label entry (0x83) of the root directory's first cluster, or null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadVolumeLabel()
        {
            byte[] buffer;
            if (!IsValidCluster(_rootCluster) || !_sysStorageReaderInstance.Read(out buffer, ClusterOffset(_rootCluster), (int)_bytesPerCluster))
                return null;
            for (int position = 0; position + EntrySize <= buffer.Length && buffer[position] != 0; position += EntrySize)
            {
                if (buffer[position] == VolumeLabelEntryType)
                    return Encoding.Unicode.GetString(buffer, position + 2, Math.Min(11, (int)buffer[position + 1]) * 2);
            }
            return null;
        }

        /// <summary>
        /// Parses the entry set starting at position: a file entry in use (0x85) or not (0x05),
        /// then the stream extension and the file-name entries, all with the same in-use bit.
        /// The checksum covers the whole set with the in-use bits set, as it was written, except
        /// its own two bytes. Null when no valid set starts there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static EntrySet ParseEntrySet(byte[] buffer, int position)
        {
            if ((buffer[position] | InUseBit) != FileEntryType)
                return null;
            bool deleted = (buffer[position] & InUseBit) == 0;
            int entryCount = buffer[position + 1] + 1;
            if (entryCount < 3 || entryCount > 19 || position + entryCount * EntrySize > buffer.Length)
                return null;
            byte[] set = new byte[entryCount * EntrySize];
            Array.Copy(buffer, position, set, 0, set.Length);
            for (int i = 0; i < set.Length; i += EntrySize)
            {
                if (((set[i] & InUseBit) == 0) != deleted)
                    return null;
                set[i] |= InUseBit;
            }
            int nameLength = set[EntrySize + 3];
            int nameEntries = (nameLength + 14) / 15;
            if (set[EntrySize] != StreamExtensionEntryType || nameLength == 0 || 2 + nameEntries > entryCount)
                return null;
            StringBuilder name = new StringBuilder();
            for (int i = 2; i < 2 + nameEntries; i++)
            {
                if (set[i * EntrySize] != FileNameEntryType)
                    return null;
                name.Append(Encoding.Unicode.GetString(set, i * EntrySize + 2, 30));
            }
            if (EntrySetChecksum(set) != BitConverter.ToUInt16(set, 2))
                return null;

            EntrySet entry = new EntrySet();
            entry.Name = name.ToString(0, nameLength);
            entry.Attributes = BitConverter.ToUInt16(set, 4);
            entry.Deleted = deleted;
            entry.Created = ToDateTime(BitConverter.ToUInt32(set, 8), set[20]);
            entry.Modified = ToDateTime(BitConverter.ToUInt32(set, 12), set[21]);
            entry.LastAccess = ToDateTime(BitConverter.ToUInt32(set, 16), 0);
            entry.NoFatChain = (set[EntrySize + 1] & NoFatChainFlag) != 0;
            entry.ValidDataLength = BitConverter.ToInt64(set, EntrySize + 8);
            entry.FirstCluster = BitConverter.ToUInt32(set, EntrySize + 20);
            entry.DataLength = BitConverter.ToInt64(set, EntrySize + 24);
            entry.EntryCount = entryCount;
            return entry;
        }

        /// <summary>
        /// The exFAT entry-set checksum: a 16-bit rotate-right-and-add over every byte of the set
        /// but the checksum field itself (bytes 2 and 3).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort EntrySetChecksum(byte[] set)
        {
            ushort checksum = 0;
            for (int i = 0; i < set.Length; i++)
            {
                if (i != 2 && i != 3)
                    checksum = (ushort)(((checksum & 1) != 0 ? 0x8000 : 0) + (checksum >> 1) + set[i]);
            }
            return checksum;
        }

        /// <summary>
        /// An exFAT timestamp (local time, two-second steps from 1980) plus its 10 ms increment;
        /// DateTime.MinValue when it is not a valid date.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DateTime ToDateTime(uint timestamp, byte tenMilliseconds)
        {
            try
            {
                return new DateTime(1980 + (int)(timestamp >> 25), (int)(timestamp >> 21) & 0x0F, (int)(timestamp >> 16) & 0x1F,
                    (int)(timestamp >> 11) & 0x1F, (int)(timestamp >> 5) & 0x3F, (int)(timestamp & 0x1F) * 2).AddMilliseconds(tenMilliseconds * 10);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// The data of an entry set as data runs with absolute byte offsets; contiguous clusters
        /// join into one run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal List<DataRunAttribute> GetDataRuns(EntrySet entry)
        {
            List<DataRunAttribute> dataRuns = new List<DataRunAttribute>();
            foreach (long cluster in GetClusters(entry))
                AddDataRun(dataRuns, ClusterOffset(cluster), _bytesPerCluster);
            return dataRuns;
        }

        /// <summary>
        /// The clusters of an entry set in file order: with NoFatChain the ones following the
        /// first, else the FAT chain; as many as DataLength needs (the root: the whole chain).
        /// The walk stops at an invalid cluster and after as many steps as the heap has clusters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<long> GetClusters(EntrySet entry)
        {
            List<long> clusters = new List<long>();
            long count = entry.DataLength < 0 ? _clusterCount : (entry.DataLength + _bytesPerCluster - 1) / _bytesPerCluster;
            long cluster = entry.FirstCluster;
            while (clusters.Count < Math.Min(count, _clusterCount) && IsValidCluster(cluster))
            {
                clusters.Add(cluster);
                cluster = entry.NoFatChain ? cluster + 1 : NextCluster(cluster);
            }
            return clusters;
        }

        /// <summary>
        /// The FAT entry of a cluster (the next cluster of its chain), read through a cached block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private long NextCluster(long cluster)
        {
            long offset = _fatOffset + cluster * 4;
            long blockOffset = offset - offset % FatBlockSize;
            if (_fatBlock == null || _fatBlockOffset != blockOffset)
            {
                _sysStorageReaderInstance.Read(out _fatBlock, blockOffset, FatBlockSize);
                _fatBlockOffset = blockOffset;
            }
            int index = (int)(offset - blockOffset);
            return index + 4 <= _fatBlock.Length ? BitConverter.ToUInt32(_fatBlock, index) : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsValidCluster(long cluster)
        {
            return cluster >= 2 && cluster < _clusterCount + 2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private long ClusterOffset(long cluster)
        {
            return _clusterHeapOffset + (cluster - 2) * _bytesPerCluster;
        }

        #endregion
    }
}
