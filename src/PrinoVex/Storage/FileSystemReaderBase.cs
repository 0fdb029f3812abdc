using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using log4net;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    /// <summary>
    /// What the NTFS, FAT16, FAT32 and exFAT readers share: the IFileSystemReader surface, the
    /// folder tree with its paths, built as DataCaving builds them (root node 5 with parent 5,
    /// "Orphan-Folder" node -1 for items whose parent is lost), the found events and progress.
    /// Paths read \Label(Letter)\Partition(NTFS)\dir\name.
    /// </summary>
    internal abstract class FileSystemReaderBase : IFileSystemReader
    {
        #region Variables Declarations

        public const long RootNodeNumber = 5;
        public const long OrphanNodeNumber = -1;

        /// <summary>
        /// Drive letters are handed out in the order partitions are read, C: first.
        /// </summary>
        private static int s_driveLetterCount;

        protected IStorageReader _storageReaderInstance;
        protected PartitionInfo _currentPartitionInfo;
        protected ISysReader _sysStorageReaderInstance;
        protected volatile bool _isStopScan;
        /// <summary>Raised folders by node number.</summary>
        private Dictionary<long, SysFolder> _allFolders;
        /// <summary>Raised folders and files by their parent's node number.</summary>
        private Dictionary<long, List<object>> _allChildren;
        /// <summary>Folders and files waiting for their parent, by the parent's node number.</summary>
        private Dictionary<long, List<object>> _allPendingItems;
        private int _lastPercentage;
        /// <summary>Absolute offsets of NTFS "FILE" records a FAT or exFAT full scan met.</summary>
        protected List<long> _strayFileOffsets;
        protected static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(FileSystemReaderBase));

        #endregion

        #region Events

        public event DelFileFound eFileFoundEvent;
        public event DelFolderFound eFolderFoundEvent;
        public event DelGetBuffer eGetBufferEvent;
        public event UpdatePercent eUpdatePercent;
        public event DelGetActualOffset eGetActualOffset;

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected FileSystemReaderBase(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
        {
            if (storageReaderInstance == null || partitionInfo == null)
                throw new NotImplementedException("Parameters null exception");
            _storageReaderInstance = storageReaderInstance;
            _currentPartitionInfo = partitionInfo;
            _sysStorageReaderInstance = sysStorageReaderInstance;
        }

        #region Public Properties

        public string ReaderID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _currentPartitionInfo.PartitionID.ReaderId; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _currentPartitionInfo.PartitionID.ReaderId = value; }
        }

        public long PartitionOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _currentPartitionInfo.Offset; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _currentPartitionInfo.Offset = value; }
        }

        public ISysReader CurrentSysStorageReaderInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _sysStorageReaderInstance; }
        }

        public PartitionInfo CurrentPartitionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _currentPartitionInfo; }
        }

        /// <summary>
        /// Name of the file system in paths: Partition(NTFS), Partition(FAT32) ...
        /// </summary>
        protected abstract string FileSystemName { get; }

        #endregion

        #region Scanning

        public abstract bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo);
        public abstract bool NormalScan(FSReaderScanParams p_objScanParams);
        public abstract bool FormattedScan(FSReaderScanParams p_objScanParams);

        /// <summary>
        /// Fills what GetPartitionInformation sets for every file system: a fresh reader id (as
        /// DataCaving does, so partitions of one disk get readers of their own), the geometry, the
        /// volume label where the partition table gave none, and a drive letter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetPartitionInformation(ref PartitionInfo currentPartitionInfo, long bytesPerSector, long sectorsPerCluster, string volumeLabel)
        {
            currentPartitionInfo.PartitionID.ReaderId = Guid.NewGuid().ToString();
            currentPartitionInfo.BytesPerSectors = bytesPerSector;
            currentPartitionInfo.SectorsPerCluster = sectorsPerCluster;
            currentPartitionInfo.BytesPerCluster = bytesPerSector * sectorsPerCluster;
            if (string.IsNullOrEmpty(currentPartitionInfo.PartitionLabel))
                currentPartitionInfo.PartitionLabel = string.IsNullOrWhiteSpace(volumeLabel) ? "Local Disk" : volumeLabel.Trim();
            if (string.IsNullOrEmpty(currentPartitionInfo.PartitionLetter))
                currentPartitionInfo.PartitionLetter = ((char)('C' + s_driveLetterCount++ % 24)).ToString() + ":";
            _currentPartitionInfo = currentPartitionInfo;
        }

        /// <summary>
        /// Starts a scan: clears the stop flag and the tree and raises the root folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void BeginScan()
        {
            _isStopScan = false;
            _allFolders = new Dictionary<long, SysFolder>();
            _allChildren = new Dictionary<long, List<object>>();
            _allPendingItems = new Dictionary<long, List<object>>();
            _lastPercentage = -1;
            ReportProgress(0, 1);

            SysFolder root = NewFolder(RootNodeNumber, RootNodeNumber, "Partition(" + FileSystemName + ")");
            root.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + _currentPartitionInfo.PartitionLetter + @")\" + root.Name;
            root.PathSequence = new Dictionary<long, string>();
            root.PathSequence.Add(RootNodeNumber, root.Name);
            AddToTree(root, null);
        }

        /// <summary>
        /// Ends a scan: items whose parent never came are hung under the Orphan-Folder, and
        /// progress reaches 100.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void EndScan()
        {
            while (_allPendingItems.Count > 0)
            {
                long parentNodeNumber = _allPendingItems.Keys.First();
                List<object> items = _allPendingItems[parentNodeNumber];
                _allPendingItems.Remove(parentNodeNumber);
                SysFolder orphanFolder = GetOrphanFolder();
                foreach (object item in items)
                {
                    if (item is SysFolder)
                        (item as SysFolder).ParentFolderID = OrphanNodeNumber;
                    else
                        (item as SysFile).FileID.ParentFolderID = NewFolderID(OrphanNodeNumber);
                    AddToTree(item, orphanFolder);
                }
            }
            ReportProgress(1, 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected FolderID NewFolderID(long nodeNumber)
        {
            return new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), nodeNumber.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected SysFolder NewFolder(long nodeNumber, long parentNodeNumber, string name)
        {
            SysFolder folder = new SysFolder();
            folder.FolderID = NewFolderID(nodeNumber);
            folder.ParentFolderID = parentNodeNumber;
            folder.Name = name;
            folder.FolderType = SysFolderType.DEFAULT;
            return folder;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected SysFile NewFile(long nodeNumber, long parentNodeNumber, string name)
        {
            SysFile file = new SysFile();
            file.FileID = new FileID();
            file.FileID.FileNodeNumber = nodeNumber;
            file.FileID.ParentFolderID = NewFolderID(parentNodeNumber);
            file.Name = name;
            return file;
        }

        /// <summary>
        /// Raises a folder or a file once its parent folder has been raised, so a folder always
        /// comes before its contents; until then the item waits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void RaiseItem(object item)
        {
            long parentNodeNumber = item is SysFolder ? (item as SysFolder).ParentFolderID : (item as SysFile).FileID.ParentFolderID.FolderNodeNumber;
            SysFolder parentFolder;
            if (_allFolders.TryGetValue(parentNodeNumber, out parentFolder))
            {
                AddToTree(item, parentFolder);
            }
            else
            {
                if (!_allPendingItems.ContainsKey(parentNodeNumber))
                    _allPendingItems.Add(parentNodeNumber, new List<object>());
                _allPendingItems[parentNodeNumber].Add(item);
            }
        }

        /// <summary>
        /// Reports progress as a percentage of done / total, each value once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ReportProgress(long done, long total)
        {
            int percentage = total > 0 ? (int)Math.Min(100, done * 100 / total) : 0;
            if (percentage != _lastPercentage && eUpdatePercent != null)
                eUpdatePercent(percentage);
            _lastPercentage = percentage;
        }

        /// <summary>
        /// Appends a data run: byteOffset is absolute in the image, byteLength in bytes; the
        /// logical values are the same in clusters of the partition. A run that continues the
        /// last one is joined to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void AddDataRun(List<DataRunAttribute> dataRuns, long byteOffset, long byteLength)
        {
            long clusterSize = Math.Max(1, _currentPartitionInfo.BytesPerCluster);
            DataRunAttribute lastRun = dataRuns.Count > 0 ? dataRuns[dataRuns.Count - 1] : null;
            if (lastRun != null && lastRun.VCNOffset + lastRun.ClusterLength == byteOffset)
            {
                lastRun.ClusterLength += byteLength;
                lastRun.LogicalClusterLength = (lastRun.ClusterLength + clusterSize - 1) / clusterSize;
                return;
            }
            DataRunAttribute dataRun = new DataRunAttribute();
            dataRun.Index = dataRuns.Count;
            dataRun.PreviousIndex = dataRuns.Count - 1;
            dataRun.NextIndex = -1;
            if (lastRun != null)
                lastRun.NextIndex = dataRun.Index;
            dataRun.VCNOffset = byteOffset;
            dataRun.ClusterLength = byteLength;
            dataRun.LogicalVCNOffsetInCluster = (byteOffset - _currentPartitionInfo.Offset) / clusterSize;
            dataRun.LogicalClusterLength = (byteLength + clusterSize - 1) / clusterSize;
            dataRuns.Add(dataRun);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SysFolder GetOrphanFolder()
        {
            SysFolder orphanFolder;
            if (!_allFolders.TryGetValue(OrphanNodeNumber, out orphanFolder))
            {
                orphanFolder = NewFolder(OrphanNodeNumber, RootNodeNumber, "Orphan-Folder");
                AddToTree(orphanFolder, _allFolders[RootNodeNumber]);
            }
            return orphanFolder;
        }

        /// <summary>
        /// Gives the item its path under its parent, raises it, and raises what waited for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddToTree(object item, SysFolder parentFolder)
        {
            SysFolder folder = item as SysFolder;
            if (folder != null)
            {
                long nodeNumber = folder.FolderID.FolderNodeNumber;
                if (_allFolders.ContainsKey(nodeNumber))
                    return;
                if (parentFolder != null)
                {
                    folder.FolderPath = parentFolder.FolderPath + @"\" + folder.Name;
                    folder.PathSequence = new Dictionary<long, string>(parentFolder.PathSequence);
                    folder.PathSequence[nodeNumber] = folder.Name;
                    AddChild(parentFolder.FolderID.FolderNodeNumber, folder);
                }
                _allFolders.Add(nodeNumber, folder);
                if (eFolderFoundEvent != null)
                    eFolderFoundEvent(folder);

                List<object> waitingItems;
                if (_allPendingItems.TryGetValue(nodeNumber, out waitingItems))
                {
                    _allPendingItems.Remove(nodeNumber);
                    foreach (object waitingItem in waitingItems)
                        AddToTree(waitingItem, folder);
                }
            }
            else
            {
                SysFile file = item as SysFile;
                file.FolderPath = parentFolder.FolderPath + @"\" + file.Name;
                file.FilePath = new List<string>();
                file.FilePath.Add(file.FolderPath);
                AddChild(parentFolder.FolderID.FolderNodeNumber, file);
                if (eFileFoundEvent != null)
                    eFileFoundEvent(file);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddChild(long parentNodeNumber, object item)
        {
            if (!_allChildren.ContainsKey(parentNodeNumber))
                _allChildren.Add(parentNodeNumber, new List<object>());
            _allChildren[parentNodeNumber].Add(item);
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Raises the found events for the direct children of a scanned folder and returns them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            List<object> items;
            if (_allChildren == null || !_allChildren.TryGetValue(p_objFolderID.FolderNodeNumber, out items))
                return new object[0];
            foreach (object item in items)
            {
                if (item is SysFolder)
                {
                    if (eFolderFoundEvent != null)
                        eFolderFoundEvent(item as SysFolder);
                }
                else if (eFileFoundEvent != null)
                {
                    eFileFoundEvent(item as SysFile);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Drops a file from what the reader holds in memory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove(FileID p_objFileID)
        {
            List<object> items;
            if (_allChildren != null && _allChildren.TryGetValue(p_objFileID.ParentFolderID.FolderNodeNumber, out items))
                items.RemoveAll(item => item is SysFile && (item as SysFile).FileID.FileNodeNumber == p_objFileID.FileNodeNumber);
        }

        /// <summary>
        /// Offsets of the NTFS "FILE" records the last full scan met; true when there are any.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ObtainStrayFileOffset(out List<long> offsets)
        {
            offsets = _strayFileOffsets ?? new List<long>();
            return offsets.Count > 0;
        }

        /// <summary>
        /// The reader's storage reader, partition and disk source, for a reader of another file
        /// system over the same partition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CloneReader(out IStorageReader storageReader, out PartitionInfo partitionInfo, out ISysReader sysReader)
        {
            storageReader = _storageReaderInstance;
            partitionInfo = _currentPartitionInfo;
            sysReader = _sysStorageReaderInstance;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopScan()
        {
            // Volatile, so the scanning thread sees it between records.
            _isStopScan = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<SysFile> GetRootDirectoryFiles()
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SysFile[] ReadFileNodes(FileID[] p_objFileIDs)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SaveFile(object p_objParam)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Serialize(string p_filePath)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeSerialize(string p_filePath)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetAllFiles()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
