/*
 * Scans a partition's raw bytes for known file signatures and presents each carved file inside a
 * synthetic folder tree, raising folder and file events to the caller. FormattedScan resets state,
 * raises a root folder (node 5) and an orphan folder (node -1), then ReadFormattedData reads the
 * partition in 32 MiB chunks and tests every 1024-byte window with FileTypeSignatures. A match is
 * turned into a SysFile by RawDataReader and placed under a "Raw Files" folder (node -2), inside a
 * per-extension folder whose node number RawDataReader.InverseID derives from the file type. Each
 * folder and file goes through RaiseFolderFoundEvent or RaiseFileFoundEvent, which renumber
 * clashing node numbers, compute the full path with ReadPath, drop items whose path is already
 * registered, record them in _allFolders and fire the events. StopScan sets a flag that the scan
 * loops and path walks poll.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Collections.Generic;
using PrinoVex.Storage;
using TORTEZA.Storage;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using PrinoVex.IO;
using PrinoVex.Storage.IO;
using log4net;


namespace ReaderVMDK
{
    #region Data Caving Reader

    /// <summary>
    /// The tree it builds is fixed in shape: root 5 holds the orphan folder -1 and "Raw Files" -2,
    /// and "Raw Files" holds one folder per extension with the carved files inside it.
    /// </summary>
    internal class DataCaving : IFileSystemReader
    {
        #region Variables Declarations

        /// <summary>
        /// Storage reader handed to the constructor, which refuses a null value.
        /// </summary>
        private IStorageReader _storageReaderInstance;
        /// <summary>
        /// Partition description: Offset and TotalSpace bound the scan, BytesPerCluster is passed
        /// to RawDataReader, and PartitionLabel and PartitionLetter prefix every path ReadPath
        /// builds.
        /// </summary>
        private PartitionInfo _currentPartitionInfo;
        /// <summary>
        /// Reader that ReadFormattedData pulls chunks from and hands to GenerateFileFromRawData.
        /// </summary>
        private ISysReader _sysStorageReaderInstance;
        /// <summary>
        /// Set of disk offsets, null at start, passed by ref to GenerateFileFromRawData so the
        /// callee can create and fill it; Reset does not clear it.
        /// </summary>
        private HashSet<long> m_AllProcessedDiskOffsets;
        /// <summary>
        /// Becomes true once the "Raw Files" folder has been raised, so ReadFormattedData creates
        /// it only once per scan.
        /// </summary>
        private bool m_boolIsRawFilesNodeCreated;
        /// <summary>
        /// Volatile so that a StopScan call from another thread is seen by the scan loops without
        /// caching.
        /// </summary>
        private volatile bool _isStopScan;
        /// <summary>
        /// Every path accepted by AddFolder or AddFile; a new item whose computed path equals any
        /// entry is rejected, and the search is linear, so its cost grows with the number of
        /// registered items.
        /// </summary>
        private List<string> RegisteredPath;
        /// <summary>
        /// Node number for the next carved file, starting at 1 and rising by one per file; Reset
        /// leaves it alone, so numbering continues across scans.
        /// </summary>
        private long _nodeIterator;
        /// <summary>
        /// Fallback number given to a folder or file whose node number is already taken; it starts
        /// at uint.MaxValue (4294967295) held in a long and counts up, and Reset returns it to that
        /// start.
        /// </summary>
        private long _nextNodeNumber;
        /// <summary>
        /// Node numbers of all files accepted so far, used to detect clashing file numbers.
        /// </summary>
        private HashSet<long> _allFiles;
        /// <summary>
        /// Outer key is a folder node number; its inner dictionary holds the folder itself under
        /// the same number, plus every file of that folder under the file's node number. For
        /// example the root is reached as [5][5], and a file numbered 7 in folder -2 as [-2][7].
        /// </summary>
        private Dictionary<long, Dictionary<long, object>> _allFolders;
        /// <summary>
        /// Files whose parent folder was not yet known when raised, parked by node number.
        /// </summary>
        private Dictionary<long, SysFile> _allPendingFiles;
        /// <summary>
        /// Folders whose parent folder was not yet known when raised, parked by node number.
        /// </summary>
        private Dictionary<long, SysFolder> _allPendingFolders;
        private Dictionary<long, SysFile> _allDuplicateFiles;
        private Dictionary<long, SysFolder> _allDuplicateFolders;
        private long _currentBytesRead;
        /// <summary>
        /// Incremented when the failed-items report writer is created; Reset sets it to 0.
        /// </summary>
        private int _count;
        private readonly static ILog LoggerInstance = LogManager.GetLogger(typeof(DataCaving));
        /// <summary>
        /// Three report writers: slot 0 for failed items, slot 1 for files, slot 2 for folders;
        /// CreateCSVReports fills them according to the configuration settings, and a slot stays
        /// null when its setting is off.
        /// </summary>
        private CSVWriter[] _csvWriter;

        #endregion

        #region Events R&D

        /// <summary>
        /// Event that gets raised when after files are found
        /// </summary>
        public event DelFileFound eFileFoundEvent;

        /// <summary>
        /// Event that gets raised after a folder is found
        /// </summary>
        public event DelFolderFound eFolderFoundEvent;

        /// <summary>
        /// Event that gets raised when want to get specified bytes from source
        /// </summary>
        public event DelGetBuffer eGetBufferEvent;

        /// <summary>
        /// Event that gets raised when after every one percent completion of scan
        /// </summary>
        public event UpdatePercent eUpdatePercent;

        /// <summary>
        /// Event that gets raised when actual disk offset is needed
        /// </summary>
        public event DelGetActualOffset eGetActualOffset;

        #endregion

        #region Public Properties

        /// <summary>
        /// The offset is also where ReadFormattedData starts reading.
        /// </summary>
        public long PartitionOffset
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo.Offset;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (_currentPartitionInfo == null)
                    _currentPartitionInfo = new PartitionInfo();
                else
                    _currentPartitionInfo.Offset = value;
            }
        }

        /// <summary>
        /// Stored inside the partition ID; GetPartitionInformation sets it to a new GUID string,
        /// and it is the first argument of every FolderID built here.
        /// </summary>
        public string ReaderID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo.PartitionID.ReaderId;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _currentPartitionInfo.PartitionID.ReaderId = value;
            }
        }

        public PrinoVex.IO.ISysReader CurrentSysStorageReaderInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _sysStorageReaderInstance;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Contains the information about current executing partition
        /// </summary>
        public PartitionInfo CurrentPartitionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _currentPartitionInfo;
            }
        }
        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Constructor for initializing objects/variables
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataCaving(IStorageReader storageReaderInstance, PartitionInfo partitionInfo,
            PrinoVex.IO.ISysReader sysStorageReaderInstance)
        {
            _storageReaderInstance = null;
            _currentPartitionInfo = null;
            _sysStorageReaderInstance = null;
            m_AllProcessedDiskOffsets = null;
            m_boolIsRawFilesNodeCreated = false;
            _isStopScan = false;
            RegisteredPath = null;
            // Carved files are numbered upward from 1 while renumbered items start at
            // uint.MaxValue, so the two ranges stay far apart.
            _nodeIterator = 1;
            _nextNodeNumber = uint.MaxValue;
            _allFiles = null;
            _allFolders = null;
            _allPendingFiles = null;
            _allPendingFolders = null;
            _allDuplicateFiles = null;
            _allDuplicateFolders = null;
            _currentBytesRead = 0;
            _count = 1;
            _csvWriter = new CSVWriter[3];

            //To configure log4net
            log4net.Config.XmlConfigurator.Configure();
            // Storage reader and partition info must be supplied; the system reader is stored as
            // given, even if null.
            if (storageReaderInstance == null || partitionInfo == null)
                throw new NotImplementedException("Parameters null exception");

            _storageReaderInstance = storageReaderInstance;
            _currentPartitionInfo = partitionInfo;
            _sysStorageReaderInstance = sysStorageReaderInstance;
        }

        /// <summary>
        /// Destructor for Data Caving Reader Class
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~DataCaving()
        {
            // Finalization only empties and drops the collections.
            Reset();
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Function for getting partition information
        /// </summary>
        /// <param name="currentPartitionInfo">offset as input return structure as well</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            // Fills in fixed raw geometry rather than reading a boot sector: 512 bytes per sector
            // and 8 sectors per cluster, with a fresh GUID as reader ID and "Raw" as the partition
            // letter. Always returns true.
            bool isRetStructGenerated = false;
            currentPartitionInfo.BootSector = new byte[512];
            currentPartitionInfo.PartitionID.ReaderId = Guid.NewGuid().ToString();
            currentPartitionInfo.BytesPerSectors = 512;
            currentPartitionInfo.SectorsPerCluster = 8;
            currentPartitionInfo.PartitionLetter = "Raw";
            // Trim needs an existing label; a null PartitionLabel raises NullReferenceException
            // here.
            currentPartitionInfo.PartitionLabel = currentPartitionInfo.PartitionLabel.Trim();
            // 512 × 8 gives 4096 bytes per cluster, the cluster size later handed to
            // GenerateFileFromRawData.
            currentPartitionInfo.BytesPerCluster = currentPartitionInfo.BytesPerSectors *
                                                   currentPartitionInfo.SectorsPerCluster;
            // The caller's object becomes the current partition info, so later changes through
            // either reference are seen by both.
            _currentPartitionInfo = currentPartitionInfo;
            isRetStructGenerated = true;
            return isRetStructGenerated;
        }

        /// <summary>
        /// Function to reset Object Variables
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Reset()
        {
            // Each collection is cleared and then set to null, so the next raise creates it again
            // lazily; _nodeIterator, _csvWriter and m_AllProcessedDiskOffsets are not touched.
            if (_allFiles != null && _allFiles.Count > 0)
                _allFiles.Clear();
            _allFiles = null;

            if (_allFolders != null && _allFolders.Count > 0)
                _allFolders.Clear();
            _allFolders = null;

            if (_allPendingFiles != null && _allPendingFiles.Count > 0)
                _allPendingFiles.Clear();
            _allPendingFiles = null;

            if (_allPendingFolders != null && _allPendingFolders.Count > 0)
                _allPendingFolders.Clear();
            _allPendingFolders = null;

            if (_allDuplicateFiles != null && _allDuplicateFiles.Count > 0)
                _allDuplicateFiles.Clear();
            _allDuplicateFiles = null;

            if (_allDuplicateFolders != null && _allDuplicateFolders.Count > 0)
                _allDuplicateFolders.Clear();
            if (RegisteredPath != null && RegisteredPath.Count > 0)
                RegisteredPath.Clear();
            _allDuplicateFolders = null;
            _count = 0;
            _currentBytesRead = 0;
            // Renumbering restarts from the top of the uint range for the next scan.
            _nextNodeNumber = uint.MaxValue;
            // The folders are gone, so the next scan raises its Raw Files folder again.
            m_boolIsRawFilesNodeCreated = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateCSVReports()
        {
            bool blnRetVal = false;
            // Common prefix of all reports: report directory, date-time text, partition label and
            // " - Scan Report(", to which each writer adds its own ending, e.g. "Files).csv" gives
            // "... - Scan Report(Files).csv".
            string reportPath = PrinoVex.Storage.FAT16Reader.AllCSVReportDirectoryPath + PrinoVex.Storage.ConfigurationSettings.GetDateTimeForReports() + " " + CurrentPartitionInfo.PartitionLabel.ToString() + " - Scan Report(";
            if (ConfigurationSettings.IsErrorReportsGenerated)
            {
                // Failed-items writer in slot 0, made only when error reports are enabled.
                _csvWriter[0] = new CSVWriter(reportPath + "Failed Items).csv");
                _count++;
                blnRetVal = true;
            }
            if (ConfigurationSettings.IsCSVReportGeneratedForDataCaving)
            {
                // RaiseFileFoundEvent and RaiseFolderFoundEvent write to slots 1 and 2 under this
                // same setting, so these writers must exist before any item is raised.
                _csvWriter[1] = new CSVWriter(reportPath + "Files).csv");
                _csvWriter[2] = new CSVWriter(reportPath + "Folders).csv");
                blnRetVal = true;
            }
            // True when at least one writer was created.
            return blnRetVal;
        }

        /// <summary>
        /// Function for creating the Orphan Folder at root if none other
        /// folder is not found at root directory level.
        /// </summary>
        /// <returns>true/false indicating function result</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateOrphanFolder()
        {
            // ReadPath uses the folder stored at [-1][-1] as the fallback parent whenever an
            // item's parent is not directly under the root, so this folder must be registered
            // before any such item. The FolderPath set below is replaced by ReadPath inside
            // AddFolder.
            bool isRetStructGenerated = true;
            SysFolder currentSysFolder = new SysFolder();
            currentSysFolder.Name = "Orphan-Folder";
            currentSysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel +
                                          @"\" + currentSysFolder.Name;
            currentSysFolder.FolderType = SysFolderType.DEFAULT;
            FolderID currentFolderID = new FolderID(ReaderID,
                                                    _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(),
                                                    (-1L).ToString());
            currentFolderID.FolderNodeNumber = -1;
            currentSysFolder.FolderID = currentFolderID;
            // Parent 5 lets it pass the acceptance check in RaiseFolderFoundEvent right after the
            // root.
            currentSysFolder.ParentFolderID = 5;
            RaiseFolderFoundEvent(currentSysFolder);
            return isRetStructGenerated;
        }

        /// <summary>
        /// Function for creating the root directory for a partition
        /// </summary>
        /// <returns>If true reads else Exception</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRootFolder()
        {
            // Node 5 is the root and also its own parent; ReadPath stops its upward walk when it
            // reaches node 5, and AddFolder renames this folder to "Partition (Raw)".
            bool isRetStructGenerated = true;
            SysFolder currentSysFolder = new SysFolder();
            currentSysFolder.Name = "Partition";
            currentSysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel +
                                          @"\" + currentSysFolder.Name + "(Raw)";
            currentSysFolder.FolderType = SysFolderType.DEFAULT;
            FolderID currentFolderID = new FolderID(ReaderID,
                                                    _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(),
                                                    (5L).ToString());
            currentSysFolder.FolderID = currentFolderID;
            currentFolderID.FolderNodeNumber = 5;
            currentSysFolder.ParentFolderID = 5; //let 5 be the parent folder id for root directory
            RaiseFolderFoundEvent(currentSysFolder);
            return isRetStructGenerated;
        }

        /// <summary>
        /// Function to read path as per requirement
        /// </summary>
        /// <param name="mftNode"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPath(object mftNode)
        {
            // Works out the full path of a folder or file by walking up parent links in
            // _allFolders. It returns true when it took the walking branch and false for items
            // sitting directly under the root or when an exception was thrown before the walk.
            bool retVal = false;
            try
            {
                if (mftNode is SysFolder)
                {
                    SysFolder sysFolder = mftNode as SysFolder;
                    if (sysFolder.PathSequence == null)
                        sysFolder.PathSequence = new Dictionary<long, string>();

                    // Direct children of the root, and the root itself, get their path without
                    // walking.
                    if (sysFolder.ParentFolderID == 5)
                    {
                        if (sysFolder.FolderID.FolderNodeNumber == 5)
                        {
                            sysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\Partition(Raw)";
                        }
                        else
                        {
                            sysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\Partition(Raw)\" + sysFolder.Name;
                        }
                        // PathSequence maps node numbers to names from the item upward;
                        // Dictionary.Add throws on a repeated key, which the catch below logs,
                        // leaving the path as far as it got.
                        sysFolder.PathSequence.Add(sysFolder.FolderID.FolderNodeNumber, sysFolder.Name);
                        if (_allFolders.ContainsKey(sysFolder.ParentFolderID))
                        {
                            sysFolder.PathSequence.Add(sysFolder.ParentFolderID, (_allFolders[sysFolder.ParentFolderID][sysFolder.ParentFolderID] as SysFolder).Name);
                        }
                    }
                    else
                    {
                        retVal = true;
                        string folderPath = "";
                        // Starts from the orphan folder as fallback; reading [-1][-1] throws
                        // KeyNotFoundException if the orphan folder is not registered, and that is
                        // caught and logged below.
                        SysFolder ParentSysFolder = _allFolders[-1][-1] as SysFolder;
                        if (_allFolders.ContainsKey(sysFolder.ParentFolderID))
                            ParentSysFolder = _allFolders[sysFolder.ParentFolderID][sysFolder.ParentFolderID] as SysFolder;

                        sysFolder.PathSequence.Add(sysFolder.FolderID.FolderNodeNumber, sysFolder.Name);

                        // Each step prepends the parent's name and moves up one level. Example for
                        // an extension folder "JPG" with parent -2: first the parent is "Raw
                        // Files", its node -2 is not 5, so folderPath becomes "\Raw Files" and the
                        // walk moves to node 5, giving "\Label(Raw)\Partition(Raw)\Raw Files\JPG"
                        // when the letter is "Raw".
                        while (retVal)
                        {
                            // Stopping leaves FolderPath as it was before the walk.
                            if (_isStopScan)
                            {
                                break;
                            }

                            // Reaching the root ends the walk with a path under "Partition(Raw)".
                            if (ParentSysFolder.FolderID.FolderNodeNumber == 5)
                            {
                                sysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\Partition(Raw)" + folderPath + @"\" + sysFolder.Name;
                                sysFolder.PathSequence.Add(ParentSysFolder.FolderID.FolderNodeNumber, ParentSysFolder.Name);
                                break;
                            }
                            folderPath = @"\" + ParentSysFolder.Name + folderPath;
                            sysFolder.PathSequence.Add(ParentSysFolder.FolderID.FolderNodeNumber, ParentSysFolder.Name);

                            if (_allFolders.ContainsKey(ParentSysFolder.ParentFolderID))
                                ParentSysFolder = _allFolders[ParentSysFolder.ParentFolderID][ParentSysFolder.ParentFolderID] as SysFolder;
                            else
                            {
                                // An ancestor that is not in _allFolders ends the walk; its own
                                // stored FolderPath is placed after the label prefix, followed by
                                // this folder's name.
                                sysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\" + ParentSysFolder.FolderPath + @"\" + sysFolder.Name;
                                sysFolder.PathSequence.Add(ParentSysFolder.FolderID.FolderNodeNumber, ParentSysFolder.Name);
                                break;
                            }
                        }
                        retVal = true;
                    }
                }
                else if (mftNode is SysFile)
                {
                    // A file's parent is found by its ParentFolderID node number, falling back to
                    // the orphan folder when that number is not registered.
                    SysFile currentSysFile = mftNode as SysFile;
                    SysFolder parentDirIndexNode = _allFolders[-1][-1] as SysFolder;
                    if (_allFolders.ContainsKey(currentSysFile.FileID.ParentFolderID.FolderNodeNumber))
                    {
                        parentDirIndexNode = _allFolders[currentSysFile.FileID.ParentFolderID.FolderNodeNumber][currentSysFile.FileID.ParentFolderID.FolderNodeNumber] as SysFolder;
                    }
                    // Files whose folder sits directly under the root, or in the root itself, need
                    // no walk.
                    if (parentDirIndexNode.ParentFolderID == 5)
                    {
                        if (parentDirIndexNode.FolderID.FolderNodeNumber == 5)
                        {
                            currentSysFile.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\Partition(Raw)" + @"\" + currentSysFile.Name;
                        }
                        else
                        {
                            currentSysFile.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\Partition(Raw)" + @"\" + parentDirIndexNode.Name + @"\" + currentSysFile.Name;
                        }
                    }
                    else
                    {
                        retVal = true;
                        string folderPath = "";
                        SysFolder ParentSysFolder = _allFolders[-1][-1] as SysFolder;
                        if (_allFolders.ContainsKey(parentDirIndexNode.ParentFolderID))
                            ParentSysFolder = _allFolders[parentDirIndexNode.ParentFolderID][parentDirIndexNode.ParentFolderID] as SysFolder;


                        // Same upward walk as for folders, but PathSequence is not filled and the
                        // resulting FolderPath ends with the file's own name. For a carved file in
                        // "JPG": "\Label(Raw)\Partition(Raw)\Raw Files\JPG\name".
                        while (retVal)
                        {
                            if (_isStopScan)
                            {
                                break;
                            }
                            if (ParentSysFolder.FolderID.FolderNodeNumber == 5)
                            {
                                currentSysFile.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\Partition(Raw)" + folderPath + @"\" + parentDirIndexNode.Name + @"\" + currentSysFile.Name;
                                break;
                            }

                            folderPath = @"\" + ParentSysFolder.Name + folderPath;

                            if (_allFolders.ContainsKey(ParentSysFolder.ParentFolderID))
                                ParentSysFolder = _allFolders[ParentSysFolder.ParentFolderID][ParentSysFolder.ParentFolderID] as SysFolder;
                            else
                            {
                                currentSysFile.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + "(" + CurrentPartitionInfo.PartitionLetter + ")" + @"\" + ParentSysFolder.FolderPath + @"\" + currentSysFile.Name;
                                break;
                            }
                        }
                        retVal = true;
                    }
                    // The computed path is appended to the file's path list; AddFile creates the
                    // list beforehand.
                    if (currentSysFile.FilePath == null)
                        currentSysFile.FilePath = new List<string>();

                    currentSysFile.FilePath.Add(currentSysFile.FolderPath);
                }
            }
            catch (Exception ex)
            {
                // Any failure during path building is logged and swallowed, so the caller
                // continues with whatever path was set.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return retVal;
        }
        /// <summary>
        /// Function to add folder into the collection
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="allFolders"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFolder(SysFolder folder, ref Dictionary<long, Dictionary<long, object>> allFolders)
        {
            // Registers a folder: computes its path, refuses it when that path is already
            // registered, moves it to a free node number and stores it under that number. Returns
            // false for a null folder or a repeated path.
            bool IsFolderAdded = false;
            if (folder != null)
            {
                if (allFolders == null)
                    allFolders = new Dictionary<long, Dictionary<long, object>>();

                //Render Root folder as partition name
                if (folder.FolderID.FolderNodeNumber == 5)
                    folder.Name = "Partition (Raw)";

                // The path must be computed first because the duplicate check below compares it.
                ReadPath(folder);
                // A folder whose full path matches any earlier folder or file path is dropped, and
                // RaiseFolderFoundEvent then returns without firing its event.
                if (RegisteredPath != null && RegisteredPath.Count > 0)
                {
                    foreach (string strFolderPath in RegisteredPath)
                    {
                        if (string.Equals(strFolderPath, folder.FolderPath))
                            return false;
                    }
                }
                // Repeats the renumbering done by the caller, so the number is free at the moment
                // of storing.
                while (allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                {
                    folder.FolderID.FolderNodeNumber = _nextNodeNumber++;
                }
                if (!allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    allFolders.Add(folder.FolderID.FolderNodeNumber, null);
                if (allFolders[folder.FolderID.FolderNodeNumber] == null)
                    allFolders[folder.FolderID.FolderNodeNumber] = new Dictionary<long, object>();
                // Stored under its own number in its own inner dictionary, which is how ReadPath
                // finds it as [n][n].
                allFolders[folder.FolderID.FolderNodeNumber].Add(folder.FolderID.FolderNodeNumber, folder);
                if (RegisteredPath == null)
                    RegisteredPath = new List<string>();
                // The path is registered only after storing, so only later items with the same
                // path are rejected.
                if (RegisteredPath != null)
                    RegisteredPath.Add(folder.FolderPath);
                IsFolderAdded = true;
            }
            return IsFolderAdded;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Logging(object sysObject)
        {
            return false;
        }


        /// <summary>
        /// Function to raise the folder found event
        /// </summary>
        /// <param name="folder"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFolderFoundEvent(SysFolder folder)
        {
            // Decides whether a folder can be placed now or must wait, places it through
            // AddFolder, fires eFolderFoundEvent and writes a CSV row. Exceptions, including those
            // thrown by event handlers, are caught and logged.
            bool isFolderAdded = false;
            bool isPendingFolder = false;
            bool isDuplicateFolder = false;
            try
            {
                if (folder != null)
                {
                    if (_allFolders == null)
                        _allFolders = new Dictionary<long, Dictionary<long, object>>();
                    // If the node number is already taken, the folder is renumbered from
                    // _nextNodeNumber, which starts at uint.MaxValue, and this repeats until the
                    // number is free. Numbers handed out this way sit above the range of file-type
                    // and iterator numbers.
                    while (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        folder.FolderID.FolderNodeNumber = _nextNodeNumber++;
                    }
                    // Accepted when it is the root, sits directly under the root, or its parent is
                    // already registered; the renumbering above has already made its own number
                    // free.
                    if ((folder.FolderID.FolderNodeNumber == 5 || folder.ParentFolderID == 5 || _allFolders.ContainsKey(folder.ParentFolderID)) && !_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                    {
                        // A refused folder (repeated path) gets no event and no CSV row.
                        if (!AddFolder(folder, ref _allFolders))
                            return;
                        if (eFolderFoundEvent != null)
                        {
                            // Handlers are called only after storing, so they see the final node
                            // number, FolderPath and PathSequence.
                            eFolderFoundEvent(folder);
                            Logging(folder);
                        }
                        isFolderAdded = true;
                    }
                    else
                    {
                        #region Pending Folder Logic

                        // Folders whose parent is not yet known are parked by node number.
                        if (_allPendingFolders == null)
                            _allPendingFolders = new Dictionary<long, SysFolder>();
                        isPendingFolder = true;
                        if (!_allPendingFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                        {
                            _allPendingFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                        }
                        else
                            isPendingFolder = true;
                        if (_allFolders.ContainsKey(folder.FolderID.FolderNodeNumber))
                        {
                            if (_allDuplicateFolders == null)
                                _allDuplicateFolders = new Dictionary<long, SysFolder>();
                            _allDuplicateFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                            isDuplicateFolder = true;
                        }
                        #endregion

                    }
                    // Rows go only to the folders report, slot 2, and only for folders that were
                    // added.
                    if (PrinoVex.Storage.ConfigurationSettings.IsCSVReportGeneratedForDataCaving)
                    {
                        if (isFolderAdded)
                        {
                            _csvWriter[2].AddRow(folder);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failing folder never ends the scan.
                LoggerInstance.Error(ex.Message);
                LoggerInstance.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// Function to add file into the collection
        /// </summary>
        /// <param name="file"></param>
        /// <param name="allFiles"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddFile(SysFile file, ref HashSet<long> allFiles)
        {
            // Registers a file: computes its path, refuses it when the path is already registered,
            // moves it to a free file number, and stores it in its parent folder's inner
            // dictionary. Returns false for a null file or a repeated path.
            bool IsFileAdded = false;
            if (file != null)
            {
                if (allFiles == null)
                    allFiles = new HashSet<long>();
                if (file.FilePath == null)
                    file.FilePath = new List<string>();

                // The path is computed before the duplicate check, which compares it.
                ReadPath(file);

                // Carved files that end up with the same name in the same folder produce the same
                // path, so only the first of them is kept.
                if (RegisteredPath != null && RegisteredPath.Count > 0)
                {
                    foreach (string strFolderPath in RegisteredPath)
                    {
                        if (string.Equals(strFolderPath, file.FolderPath))
                            return false;
                    }
                }

                while (allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _nextNodeNumber++;
                }

                // The parent's entry is created if missing, so the file can be stored even when
                // its parent key is not yet present.
                if (!_allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber))
                    _allFolders.Add(file.FileID.ParentFolderID.FolderNodeNumber, null);
                if (_allFolders[file.FileID.ParentFolderID.FolderNodeNumber] == null)
                    _allFolders[file.FileID.ParentFolderID.FolderNodeNumber] = new Dictionary<long, object>();
                _allFolders[file.FileID.ParentFolderID.FolderNodeNumber].Add(file.FileID.FileNodeNumber, file);
                // Recorded in _allFiles so later files with the same number are renumbered.
                allFiles.Add(file.FileID.FileNodeNumber);
                if (RegisteredPath == null)
                    RegisteredPath = new List<string>();
                if (RegisteredPath != null)
                    RegisteredPath.Add(file.FolderPath);
                IsFileAdded = true;
            }
            return IsFileAdded;
        }

        /// <summary>
        /// Function to raise the file found event
        /// </summary>
        /// <param name="file"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseFileFoundEvent(SysFile file)
        {
            // Places a file through AddFile when its parent is known, otherwise parks it, then
            // fires eFileFoundEvent and writes a CSV row. There is no try/catch here, so an
            // exception from AddFile or a handler propagates to ReadFormattedData.
            bool isFileAdded = false;
            bool isPendingFile = false;
            bool isDuplicateFile = false;
            if (file != null)
            {
                if (_allFiles == null)
                    _allFiles = new HashSet<long>();
                // Same renumbering as for folders. File and folder numbers come from the same
                // _nextNodeNumber counter, so the two never get the same renumbered value.
                while (_allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    file.FileID.FileNodeNumber = _nextNodeNumber++;
                }
                // Needs _allFolders to exist already, which the root folder raised at scan start
                // ensures; accepted when the parent is the root or is registered.
                if ((file.FileID.ParentFolderID.FolderNodeNumber == 5 ||
                    _allFolders.ContainsKey(file.FileID.ParentFolderID.FolderNodeNumber)) &&
                    !_allFiles.Contains(file.FileID.FileNodeNumber))
                {
                    // A refused file (repeated path) gets no event and no CSV row.
                    if (!AddFile(file, ref _allFiles))
                        return;
                    isFileAdded = true;
                    // The file counts as added even when nobody handles the event.
                    if (eFileFoundEvent != null)
                    {
                        eFileFoundEvent(file);
                        Logging(file);
                    }
                }
                else
                {
                    // Files whose parent folder is not yet known are parked by node number.
                    if (_allPendingFiles == null)
                        _allPendingFiles = new Dictionary<long, SysFile>();
                    isPendingFile = true;
                    if (!_allPendingFiles.ContainsKey(file.FileID.FileNodeNumber))
                    {
                        _allPendingFiles.Add(file.FileID.FileNodeNumber, file);
                    }
                    if (_allFiles.Contains(file.FileID.FileNodeNumber))
                    {
                        if (_allDuplicateFiles == null)
                            _allDuplicateFiles = new Dictionary<long, SysFile>();
                        _allDuplicateFiles.Add(file.FileID.FileNodeNumber, file);
                        isDuplicateFile = true;
                    }
                }
                // Rows go only to the files report, slot 1, and only for files that were added.
                if (PrinoVex.Storage.ConfigurationSettings.IsCSVReportGeneratedForDataCaving)
                {
                    if (isFileAdded)
                    {
                        _csvWriter[1].AddRow(file);
                    }
                }
            }
        }

        /// <summary>
        /// Function to create the raw files directory under root
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateRawFilesDirectory()
        {
            // Raises the "Raw Files" folder as node -2 under the root; every extension folder uses
            // -2 as its parent, so this must come first.
            bool isRetStructGenerated = true;
            SysFolder currentSysFolder = new SysFolder();
            currentSysFolder.Deleted = true;
            currentSysFolder.Name = "Raw Files";
            currentSysFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + currentSysFolder.Name;
            currentSysFolder.FolderType = SysFolderType.DEFAULT;
            FolderID currentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), (-2L).ToString());
            currentFolderID.FolderNodeNumber = -2;
            currentSysFolder.FolderID = currentFolderID;
            currentSysFolder.ParentFolderID = 5;
            RaiseFolderFoundEvent(currentSysFolder);
            // The flag is set whatever AddFolder decided, so the folder is attempted only once per
            // scan.
            m_boolIsRawFilesNodeCreated = true;
            return isRetStructGenerated;
        }
        /// <summary>
        /// Function to create extension named folder
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CreateExtensionFolder(int f_intFileTypeID, string p_strFileName)
        {
            // Raises a folder named after the carved file's extension, under "Raw Files". Returns
            // false if anything throws, and the file is then not assigned.
            bool IsRetVal = false;
            try
            {
                SysFolder objExtensionFolder = new SysFolder();
                objExtensionFolder.Deleted = true;
                // Takes the text after the last dot and upper-cases it, e.g. "img001.jpg" gives
                // "JPG"; with no dot, LastIndexOf returns -1, so the whole name is used.
                objExtensionFolder.Name = p_strFileName.Substring(p_strFileName.LastIndexOf(".") + 1).ToUpper();
                objExtensionFolder.FolderPath = @"\" + _currentPartitionInfo.PartitionLabel + @"\" + objExtensionFolder.Name;
                objExtensionFolder.FolderType = SysFolderType.DEFAULT;
                // The node number comes from RawDataReader.InverseID of the type ID;
                // AssignParentFolderToFile uses the same call for the file's parent, which is what
                // links a file to this folder.
                FolderID objExtensionFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), (RawDataReader.InverseID(f_intFileTypeID)).ToString());
                objExtensionFolderID.FolderNodeNumber = RawDataReader.InverseID(f_intFileTypeID);
                objExtensionFolder.FolderID = objExtensionFolderID;
                // Parent -2 is the "Raw Files" folder, which ReadFormattedData raises before any
                // extension folder.
                objExtensionFolder.ParentFolderID = -2;
                RaiseFolderFoundEvent(objExtensionFolder);
                IsRetVal = true;
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error(ex);
            }
            return IsRetVal;
        }

        /// <summary>
        /// Function to check is mft entry is to be shown
        /// </summary>
        /// <param name="mftNode"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsMFTEntryShown(object mftNode)
        {
            // Returns true for any input, so every carved file is raised.
            return true;
        }


        /// <summary>
        /// Function to create folder by extension type
        /// </summary>
        /// <param name="p_intFileTypeID"></param>
        /// <param name="f_objFileFromRaw"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AssignParentFolderToFile(int p_intFileTypeID, SysFile f_objFileFromRaw)
        {
            // Gives a carved file its identity: marked deleted, numbered from _nodeIterator, and
            // parented to the extension folder whose node number is InverseID of the type ID; it
            // is then raised as found.
            long f_intParentFolderID = -1;
            f_intParentFolderID = RawDataReader.InverseID(p_intFileTypeID);
            f_objFileFromRaw.Deleted = true;
            f_objFileFromRaw.FileID = new FileID();
            f_objFileFromRaw.FileID.FileNodeNumber = _nodeIterator;
            f_objFileFromRaw.FileID.ParentFolderID = new FolderID(ReaderID, _currentPartitionInfo.PartitionID.PartitionIdOrOffset.ToString(), f_intParentFolderID.ToString());
            // The counter advances even if the file is later refused for a repeated path.
            _nodeIterator++;
            if (IsMFTEntryShown(f_objFileFromRaw))
                RaiseFileFoundEvent(f_objFileFromRaw);
        }


        /// <summary>
        /// All raw data files to be cave: user have choice to exclude any of file-ctypes.
        /// if user has selected jpg, mov or both: Folders with selected-extension-namely will be created.
        /// And all .jpg and mov files found shall be added to that particular folder.
        /// e.g.
        /// Folder with name JPG may be under root directory and shall contains all jpg files scanned.
        /// Folder with name MOV may be under root directory, and shall contains all mov files scanned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadFormattedData()
        {
            // Reads the partition from Offset up to TotalSpace in chunks, checks every 1024-byte
            // window for a signature, and turns each match into a carved file under its extension
            // folder. Progress is reported as 0 to 50 percent. Returns the last result stored in
            // retVal.
            bool retVal = false;
            long endReadingPoint = _currentPartitionInfo.TotalSpace;
            long startReadingPoint = _currentPartitionInfo.Offset;
            int prePercentage = 0;
            int fileTypeID = -1;
            if (eUpdatePercent != null)
                eUpdatePercent(prePercentage);
            while (startReadingPoint < endReadingPoint)
            {
                if (_isStopScan)
                {
                    break;
                }
                byte[] b_btBuffer = null;
                // Asks for 33554432 bytes (32 MiB) at the absolute offset startReadingPoint; the
                // final chunk may come back shorter.
                retVal = _sysStorageReaderInstance.Read(out b_btBuffer, startReadingPoint, 33554432);
                // Processing continues when the read reports success or returns any bytes at all;
                // otherwise the scan ends.
                if (retVal || b_btBuffer.Length != 0)
                {
                    int index = 0;
                    // Windows are 1024-byte aligned from the chunk start and a partial tail is
                    // skipped; for a 3000-byte buffer, windows start at 0 and 1024, and the last
                    // 952 bytes are not examined.
                    while (!(index + 1024 > b_btBuffer.Length))
                    {
                        if (_isStopScan)
                        {
                            break;
                        }
                        fileTypeID = 0;
                        // Each window is copied so the signature check gets exactly 1024 bytes,
                        // passed by ref.
                        byte[] window = new byte[1024];
                        Array.Copy(b_btBuffer, index, window, 0, 1024);
                        // Both the signature match and RawDataReader.CheckDuplication on the
                        // absolute offset must succeed before a file is built.
                        if (FileTypeSignatures.IsRawDataFound(ref window, out fileTypeID) &&
                            RawDataReader.CheckDuplication(startReadingPoint + index))
                        {
                            SysFile file_from_raw = null;
                            // fileTypeID is passed by ref, so the value used for folders below is
                            // the one the generator leaves.
                            retVal =
                                RawDataReader.GenerateFileFromRawData(_sysStorageReaderInstance,
                                                                      CurrentPartitionInfo.BytesPerCluster,
                                                                      (startReadingPoint + index), out file_from_raw,
                                                                      ref fileTypeID, ref m_AllProcessedDiskOffsets);
                            // "Raw Files" is created lazily, on the first file that is built
                            // successfully.
                            if (retVal)
                                if (!m_boolIsRawFilesNodeCreated)
                                    retVal = CreateRawFilesDirectory();
                            if (retVal)
                            {
                                // The extension folder is made only when RawDataReader does not
                                // find it in _allFolders already.
                                if (!RawDataReader.CheckIfFolderForExtensionIsCreated(fileTypeID, ref _allFolders))
                                {
                                    // The file is assigned only if its folder was created without
                                    // an exception.
                                    if (CreateExtensionFolder(fileTypeID, file_from_raw.Name))
                                        AssignParentFolderToFile(fileTypeID, file_from_raw);
                                }
                                else
                                    AssignParentFolderToFile(fileTypeID, file_from_raw);
                            }
                        }
                        index = index + 1024;
                    }
                }
                else
                {
                    break;
                }
                // Advances by the bytes actually returned, so a short read does not skip data.
                startReadingPoint += b_btBuffer.Length;
                if (eUpdatePercent != null)
                {
                    // Halved so the scan covers 0–50 percent; e.g. 1073741824 read of 4294967296
                    // gives 25, then 12.
                    prePercentage = (int)((double)startReadingPoint * 100 / endReadingPoint) / 2;
                    if (prePercentage >= 0 && prePercentage <= 50)
                    {
                        eUpdatePercent(prePercentage);
                    }
                }
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessRawFiles()
        {
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeSerialize(string p_filePath)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            // Clears a stop left over from an earlier scan, so it does not end this one at once.
            _isStopScan = false;
            if (ConfigurationSettings.IsErrorReportsGenerated || ConfigurationSettings.IsCSVReportGeneratedForDataCaving)
            {
                // Writers are created before any folder is raised, because the raise methods write
                // rows when CSV reporting is on.
                CreateCSVReports();
            }
            bool retVal = false;
            // Reset runs after the writers are made and does not touch them.
            Reset();
            // The root must exist first, since every later folder names node 5 or a descendant of
            // it as parent.
            retVal = CreateRootFolder();
            if (retVal)
            {
                // The orphan folder must be registered before the data read, because ReadPath
                // falls back to it.
                retVal = CreateOrphanFolder();
                // retVal is overwritten at each step, so only the last call's result is returned.
                retVal = ReadFormattedData();
                retVal = ProcessRawFiles();
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetAllFiles()
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object[] GetFolderObjects(FolderID p_objFolderID)
        {
            throw new NotImplementedException();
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
        public bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SysFile[] ReadFileNodes(FileID[] p_objFileIDs)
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
        public void StopScan()
        {
            // Only raises the flag; the scan loops and ReadPath walks end at their next check.
            _isStopScan = true;
        }

        #endregion

    }
    #endregion
}
