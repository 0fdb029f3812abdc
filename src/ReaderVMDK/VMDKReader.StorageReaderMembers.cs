using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

using TORTEZA.Storage;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using System.IO;
using System.Configuration;
using PrinoVex.Storage;
using PrinoVex.VMDKStorage;
namespace ReaderVMDK
{
    /// <summary>
    /// Class which deals with the low level reading of VMDK.
    /// </summary>
    public partial class VMDKReader : IStorageReader, IDisposable
    {
        #region Helpers
        /// <summary>
        /// To read a buffer from the FAT16 volume.
        /// </summary>
        /// <param name="currentFileSystemReader">Reader instance reading the file system.</param>
        /// <param name="p_objFileID">Id of the object in the file system.</param>
        /// <param name="p_btBuffer">Data buffer to get the data from the file system.</param>
        /// <param name="p_intSize">Size of the data buffer.</param>
        /// <param name="FilePath">Path of the file.</param>
        /// <returns>Actual size of the data that has been reaqd.</returns>
        private int ReadFromFAT16(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool blnResult = false;
            int intResult = -1;
            p_btBuffer = null;
            FAT16Reader objFAT16Reader = currentFileSystemReader as FAT16Reader;
            PrinoVex.VMDKStorage.SysFileIOMonitor objSysFileIOMonitor = PrinoVex.VMDKStorage.SysFileIOMonitor.Instance();

            // The monitor is a single shared instance. Its current file and reader are overwritten
            // on every read, so reads through it must not overlap.
            objSysFileIOMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);

            objSysFileIOMonitor.StorageReaderInstance = this;
            // Data held resident in the record is not read here, and the method then returns -1.
            if (!objSysFileIOMonitor.CurrentSysFile.IsDataResident)
            {
                // NumberOfBytesRead is passed by ref below and carries across calls. It is
                // zeroed only when the active transfer file changes to another FileNodeNumber, so
                // successive calls for the same file go on from where the last call stopped.
                if (m_objActiveTransferFile != null)
                {
                    if (m_objActiveTransferFile.FileID == null || (m_objActiveTransferFile.FileID.FileNodeNumber != objSysFileIOMonitor.CurrentSysFile.FileID.FileNodeNumber))
                    {
                        m_objActiveTransferFile = objSysFileIOMonitor.CurrentSysFile;
                        NumberOfBytesRead = 0;
                    }
                }
                // Returns the length of the buffer filled, or -1 when
                // GetDataBufferFromNonResidentData reports failure.
                blnResult = objSysFileIOMonitor.GetDataBufferFromNonResidentData(objFAT16Reader.CurrentSysStorageReaderInstance, objSysFileIOMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                if (blnResult)
                    intResult = p_btBuffer.Length;
            }
            return intResult;
        }
        /// <summary>
        /// To Get the File Object from Database.
        /// </summary>
        /// <param name="p_objFileID">File Id to find the file from database.</param>
        /// <returns>File object from the specified Field Id.</returns>
        private TORTEZA.FileSystemItems.SysFile GetFile(TORTEZA.FileSystemItems.FileID p_objFileID)
        {
            TORTEZA.FileSystemItems.SysFile cFile = null;
            System.Data.DataSet dsFileDataRunAttributes = null;


            try
            {
                if (p_objFileID != null)
                {

                    System.Data.DataSet dsFile = _DALInstance.getFileFromDataBase(p_objFileID);

                    // Every row overwrites the same object, so when several rows match, the last
                    // one wins. No rows leaves cFile null.
                    foreach (System.Data.DataRow drFile in dsFile.Tables[0].Rows)
                    {
                        // A stop request ends the loop early, which can leave the object unfilled.
                        if (_isStopGetFolderObjects) break;

                        if (cFile == null)
                            cFile = new TORTEZA.FileSystemItems.SysFile();

                        // Columns are read by position, 0 to 17. A DBNull or a different column
                        // type throws an InvalidCastException, which the catch below logs.
                        cFile.ActualSize = (long)drFile[0];
                        cFile.Attributes = (int)drFile[1];
                        cFile.Created = (System.DateTime)drFile[2];
                        cFile.Deleted = (bool)drFile[3];
                        cFile.FileID = new TORTEZA.FileSystemItems.FileID();
                        cFile.FileID.FileNodeNumber = (long)drFile[4];
                        cFile.FileID.ParentFolderID = new TORTEZA.FileSystemItems.FolderID();
                        cFile.FileID.ParentFolderID.FolderNodeNumber = (long)drFile[5];
                        cFile.FileID.ParentFolderID.PartitionID = new TORTEZA.FileSystemItems.PartitionId();
                        cFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset = (long)drFile[6];
                        cFile.FileID.ParentFolderID.PartitionID.ReaderId = (string)drFile[7];
                        cFile.FolderPath = (string)drFile[8];
                        cFile.IsDataResident = (bool)drFile[9];
                        cFile.LastAccess = (System.DateTime)drFile[10];
                        cFile.Modified = (System.DateTime)drFile[11];
                        cFile.Name = (string)drFile[12];
                        cFile.VMReaderStream = drFile[13];
                        // For non-resident data, the raw column 13 value is replaced by the
                        // data-run list. That list is loaded using the key in column 17.
                        if (!cFile.IsDataResident)
                        {
                            dsFileDataRunAttributes = _DALInstance.getDataRunAttributesFromDataBase((string)drFile[17]);
                            List<DataRunAttribute> objDataRunsList = getAllDataRunsAttributes(dsFileDataRunAttributes);
                            cFile.VMReaderStream = objDataRunsList;
                        }
                        cFile.ShortName = (string)drFile[14];
                        cFile.SizeOnDisk = (long)drFile[15];
                        cFile.ReaderStream = drFile[16];

                    }


                }
            }
            catch (Exception ex)
            {
                // The exception is logged and null is returned, not a partly filled object.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
                cFile = null;
            }

            return cFile;

        }
        #endregion
        /// <summary>
        /// Property which specifies the Path of the File System. (eg VMDK file path)
        /// </summary>
        public string ReaderID { get; set; }
        /// <summary>
        /// Property which specifies the Path of the File System. (eg VMDK file path)
        /// </summary>
        public string FilePath
        {
            get
            {
                return _objStorageParams.FileSystemReaderParams.DriveFilePath;
            }
            set
            {
                _objStorageParams.FileSystemReaderParams.DriveFilePath = value;
            }
        }

        public TORTEZA.FileSystemItems.SysFile FileToPreview
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Property which specifies the Folder Path of the File System.
        /// </summary>
        public string FolderPath
        {
            get
            {
                return _objStorageParams.FileSystemReaderParams.DriveFolderPath;
            }
            set
            {
                _objStorageParams.FileSystemReaderParams.DriveFolderPath = value;
            }
        }
        #region IStorageReader Members
        /// <summary>
        /// To Get the file from file system to the local buffer.
        /// </summary>
        /// <param name="p_objFileID">File Id to get the file.</param>
        /// <param name="p_btBuffer">Buffer to write the file contents.</param>
        /// <param name="p_lngOffset">Offset in the buffer to start writing.</param>
        /// <param name="p_intSize">Length of the buffer.</param>
        /// <returns>Count of the data read.</returns>
        public int Read(TORTEZA.FileSystemItems.FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize)
        {
            int intResult = -1;
          
            p_btBuffer = null;
            try
            {
                
                // An unknown ReaderId makes the dictionary lookup throw. The catch then logs
                // that, like any other failure, and -1 is returned.
                IFileSystemReader currentFileSystemReader = _fileSystemReaders[p_objFileID.ParentFolderID.PartitionID.ReaderId];

               
                // The call is dispatched on the concrete file system reader type. Any other type
                // leaves the result at -1.
                if (currentFileSystemReader is NTFSReader)
                {
                    intResult = ReadFromNTFS(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
                }
                else if (currentFileSystemReader is FAT32Reader)
                {
                    intResult = ReadFromFAT32(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
                }
                else if (currentFileSystemReader is FAT16Reader)
                {
                    intResult = ReadFromFAT16(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
                }
                else if (currentFileSystemReader is exFATReader)
                {
                    intResult = ReadFromexFAT(currentFileSystemReader, p_objFileID, out p_btBuffer, p_intSize);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return intResult;
        }

        /// <summary>
        /// To stop the scanning on all the file system readers.
        /// </summary>
        public void StopScan()
        {
            if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
            {
                foreach (string partitionId in _fileSystemReaders.Keys)
                {
                    //Unregister Events
                    _fileSystemReaders[partitionId].eFileFoundEvent -= new TORTEZA.FileSystemReader.DelFileFound(FileSystemReader_eFileFoundEvent);
                    _fileSystemReaders[partitionId].eFolderFoundEvent -= new TORTEZA.FileSystemReader.DelFolderFound(FileSystemReader_eFolderFoundEvent);
                    _fileSystemReaders[partitionId].eUpdatePercent -= new TORTEZA.FileSystemReader.UpdatePercent(FileSystemReader_eUpdatePercent);
                    _fileSystemReaders[partitionId].StopScan();
                }
            }
        }

        public bool Serialize(string p_filePath)
        {
            throw new System.NotImplementedException();
        }

        public void GetAllFiles()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// To Get the File objects from the list of File ids passed.
        /// </summary>
        /// <param name="p_objFileIDs">List of File objects.</param>
        /// <returns>List of File Objects.</returns>
        public TORTEZA.FileSystemItems.SysFile[] GetFiles(TORTEZA.FileSystemItems.FileID[] p_objFileIDs)
        {
            // The stop flag is cleared at the start of each request. Setting it during the loop
            // returns the files gathered so far.
            _isStopGetFolderObjects = false;
            List<TORTEZA.FileSystemItems.SysFile> lstFileObjs = null;
            if (p_objFileIDs != null && p_objFileIDs.Length > 0)
            {
                lstFileObjs = new List<TORTEZA.FileSystemItems.SysFile>();
                foreach (TORTEZA.FileSystemItems.FileID fileId in p_objFileIDs)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }
                    TORTEZA.FileSystemItems.SysFile objFile = null;
                    if (p_objFileIDs.Length == 1)
                    {
                        objFile = GetFile(fileId);
                    }
                    else
                    {
                        objFile = GetFile(fileId);
                    }
                    if (objFile != null)
                        lstFileObjs.Add(objFile);
                }
                if (lstFileObjs != null && lstFileObjs.Count > 0)
                    return lstFileObjs.ToArray<TORTEZA.FileSystemItems.SysFile>();
            }
            // Returns null rather than an empty array, both for empty input and when no file is
            // found.
            return null;
        }

        /// <summary>
        /// To Get the File objects from the list of File ids and their paths.
        /// </summary>
        /// <param name="p_listFileIDsPath">List of File ids with their paths.</param>
        /// <returns>List of File objects.</returns>
        public TORTEZA.FileSystemItems.SysFile[] GetFiles(List<KeyValuePair<TORTEZA.FileSystemItems.FileID, string>> p_listFileIDsPath)
        {
            // The stop flag is cleared at the start of each request. Setting it during the loop
            // returns the files gathered so far.
            _isStopGetFolderObjects = false;
            List<TORTEZA.FileSystemItems.SysFile> lstFileObjs = null;
            if (p_listFileIDsPath != null && p_listFileIDsPath.Count > 0)
            {
                lstFileObjs = new List<TORTEZA.FileSystemItems.SysFile>();
                foreach (KeyValuePair<TORTEZA.FileSystemItems.FileID, string> fileIdPath in p_listFileIDsPath)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }
                    TORTEZA.FileSystemItems.SysFile objFile = GetFile(fileIdPath.Key, fileIdPath.Value);
                    if (objFile != null)
                        lstFileObjs.Add(objFile);
                }
                if (lstFileObjs != null && lstFileObjs.Count > 0)
                    return lstFileObjs.ToArray<TORTEZA.FileSystemItems.SysFile>();
            }
            // Returns null rather than an empty array, both for empty input and when no file is
            // found.
            return null;
        }



        public bool GetFolderFiles(TORTEZA.FileSystemItems.FolderID p_objFolderID)
        {
            bool blnResult = true;
            _isStopGetFolderObjects = false;
            IFileSystemReader currentFileSystemReader = null;
            System.Data.DataSet dsFileDataRunAttributes = null;
            TORTEZA.FileSystemItems.SysFile cFile;
            try
            {
                if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                {
                    currentFileSystemReader = _fileSystemReaders[p_objFolderID.PartitionID.ReaderId];
                    // Outside database mode, the reader found under the folder's reader ID lists
                    // the folder (the cross-format NTFS reader's own ID is its FAT reader's).
                    if (!PrinoVex.Storage.ConfigurationSettings.IsDataBaseMode)
                    {
                        if (currentFileSystemReader != null)
                        {
                            currentFileSystemReader.GetFolderObjects(p_objFolderID);
                        }
                    }
                    else
                    {
                        // In database mode, each stored row is rebuilt into a SysFile and raised
                        // through the same handler the scan uses, so listeners see the same events
                        // either way.
                        System.Data.DataSet dsFolderFiles = _DALInstance.getFolderFilesFromDataBase(p_objFolderID);

                        foreach (System.Data.DataRow drFile in dsFolderFiles.Tables[0].Rows)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }
                            // Cleared for each row, so a resident file does not keep the previous
                            // file's data runs.
                            dsFileDataRunAttributes = null;
                            cFile = new TORTEZA.FileSystemItems.SysFile();
                            cFile.ActualSize = (long)drFile[0];
                            cFile.Attributes = (int)drFile[1];
                            cFile.Created = (System.DateTime)drFile[2];
                            cFile.Deleted = (bool)drFile[3];
                            cFile.FileID = new TORTEZA.FileSystemItems.FileID();
                            cFile.FileID.FileNodeNumber = (long)drFile[4];
                            cFile.FileID.ParentFolderID = new TORTEZA.FileSystemItems.FolderID();
                            cFile.FileID.ParentFolderID.FolderNodeNumber = (long)drFile[5];
                            cFile.FileID.ParentFolderID.PartitionID = new TORTEZA.FileSystemItems.PartitionId();
                            cFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset = (long)drFile[6];
                            cFile.FileID.ParentFolderID.PartitionID.ReaderId = (string)drFile[7];
                            cFile.FolderPath = (string)drFile[8];
                            cFile.IsDataResident = (bool)drFile[9];
                            cFile.LastAccess = (System.DateTime)drFile[10];
                            cFile.Modified = (System.DateTime)drFile[11];
                            cFile.Name = (string)drFile[12];
                            cFile.VMReaderStream = drFile[13];
                            if (!cFile.IsDataResident)
                            {
                                dsFileDataRunAttributes = _DALInstance.getDataRunAttributesFromDataBase((string)drFile[17]);
                                List<DataRunAttribute> objDataRunsList = getAllDataRunsAttributes(dsFileDataRunAttributes);
                                cFile.VMReaderStream = objDataRunsList;
                            }
                            cFile.ShortName = (string)drFile[14];
                            cFile.SizeOnDisk = (long)drFile[15];
                            cFile.ReaderStream = drFile[16];
                            FileSystemReader_eFileFoundEvent(cFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, including an unknown ReaderId, are logged and false is returned.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
                blnResult = false;
            }
            // The progress value is reset whether listing succeeded or failed.
            CurrentPercentage = 0;
            return blnResult;
        }

        /// <summary>
        /// To Get all the Subfolders from the specified Folder Object Id.
        /// </summary>
        /// <param name="p_objFolderID">Fodlder Object Id to get the sub foldes.</param>
        /// <returns>List of Folder Objects.</returns>
        public List<TORTEZA.FileSystemItems.SysFolder> GetSubFolders(TORTEZA.FileSystemItems.FolderID p_objFolderID)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// To Scan the file system for getting the Files and Folders.
        /// </summary>
        /// <param name="p_objScanParams">Specifies the parameters to get the file and folders.</param>
        /// <returns>True for Scan Success operation.</returns>
        public bool Scan(TORTEZA.FileSystemItems.FSReaderScanParams p_objScanParams)
        {
            System.Diagnostics.Process.GetCurrentProcess().Refresh();
            // Detaches this reader's handlers from every file system reader before new ones are
            // added. Without this, a repeated scan would raise each found event twice.
            StopScan();
            bool blnResult = true;
            // These flags stay set for the whole scan and are cleared at the end, after the final
            // commit and the folder ID update.
            _scanningModeOn = true;
            _isScanningInProgress = true;
            CurrentPercentage = 0;
            _isStopGetFolderObjects = false;
            // A new list per scan, so folder entries from an earlier scan are not carried over.
            _lstAllFolderContainsItem = new List<long>();
            _stopWatch.Reset();
            _stopWatch.Start();
            
            
            _DALInstance = StorageDAL.DataAccessLayerClass.Instance();
            // A null partition scans every file system reader without creating a database: the
            // rows go to the database open in the shared instance (the default one at first).
            if (p_objScanParams.CurrentPartitionInfoToScan == null)
            {
                //Raise the partition found events
                RaisePartitionFoundEvents(_partitionTable);
                if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                {
                    //Walk through all file systems and interplate the file records and directory records.
                    foreach (IFileSystemReader fileSystemReader in _fileSystemReaders.Values)
                    {
                        if (eUpdatePercent != null)
                        {
                            eUpdatePercent(0);
                            LoggerInstance.Error("UpdatePercent(0)");
                        }
                        //Register Events
                        fileSystemReader.eFileFoundEvent += new DelFileFound(FileSystemReader_eFileFoundEvent);
                        fileSystemReader.eFolderFoundEvent += new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                        fileSystemReader.eUpdatePercent += new TORTEZA.FileSystemReader.UpdatePercent(FileSystemReader_eUpdatePercent);
                        if (p_objScanParams.ScanType == TORTEZA.FileSystemItems.ScanType.QuickScan)
                            fileSystemReader.NormalScan(p_objScanParams);
                        else if (p_objScanParams.ScanType == TORTEZA.FileSystemItems.ScanType.FullScan)
                            fileSystemReader.FormattedScan(p_objScanParams);
                    }
                }
                else
                    blnResult = false;
            }
            else
            {
                try
                {
                    //Scan the specified partition only.
                    blnResult = false;
                    if (_fileSystemReaders != null && _fileSystemReaders.Count > 0 && p_objScanParams.CurrentPartitionInfoToScan.PartitionID != null)
                    {
                        if (_fileSystemReaders.ContainsKey(p_objScanParams.CurrentPartitionInfoToScan.PartitionID.ReaderId))
                        {
                            blnResult = true;
                            IFileSystemReader objFileSystemReader = _fileSystemReaders[p_objScanParams.CurrentPartitionInfoToScan.PartitionID.ReaderId];
                            if (eUpdatePercent != null)
                            {
                                eUpdatePercent(0);
                                LoggerInstance.Error("UpdatePercent(0)");
                            }
                            LoggerInstance.Error("Test-1");
                            // Removing first and then adding keeps each handler attached exactly
                            // once, even if it is already registered. Removing a handler that is
                            // not registered does nothing.
                            objFileSystemReader.eFileFoundEvent -= new DelFileFound(FileSystemReader_eFileFoundEvent);
                            objFileSystemReader.eFolderFoundEvent -= new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                            objFileSystemReader.eUpdatePercent -= new TORTEZA.FileSystemReader.UpdatePercent(FileSystemReader_eUpdatePercent);
                            objFileSystemReader.eFileFoundEvent += new DelFileFound(FileSystemReader_eFileFoundEvent);
                            objFileSystemReader.eFolderFoundEvent += new DelFolderFound(FileSystemReader_eFolderFoundEvent);
                            objFileSystemReader.eUpdatePercent += new TORTEZA.FileSystemReader.UpdatePercent(FileSystemReader_eUpdatePercent);
                            try
                            {
                                LoggerInstance.Error("Test-2");
                                _DALInstance = StorageDAL.DataAccessLayerClass.Instance();
                                // Opens or creates the database for this partition and scan type.
                                // This sets m_isDataBaseExists, which decides below whether a scan
                                // runs at all.
                                _DALInstance.CreateDataBase(p_objScanParams.CurrentPartitionInfoToScan.PartitionID, p_objScanParams.ScanType);

                                LoggerInstance.Error("Test-3");
                                // For a new database, the partition record is inserted and
                                // committed before scanning, so that file and folder rows written
                                // during the scan have a partition to belong to.
                                if (_DALInstance.m_isDataBaseExists == false)
                                {
                                    _DALInstance.Insert(p_objScanParams.CurrentPartitionInfoToScan, null);
                                    _DALInstance.commitTransaction();
                                }
                                LoggerInstance.Error("Test-4");
                            }
                            catch (Exception ex)
                            {
                                LoggerInstance.Error(ex.StackTrace);
                                LoggerInstance.Error(ex.Message);
                                _stopWatch.Stop();
                                _isScanningInProgress = false;
                                _scanningModeOn = false;
                                return false;
                            }
                            // A database that already exists for this partition and scan type is
                            // not rescanned. Its folders are loaded from the database instead.
                            if (_DALInstance.m_isDataBaseExists == false)
                            {

                                // This flag is static and shared by all raw readers. It is cleared
                                // so that the new scan starts a fresh first sweep.
                                RawDataReader.m_IsFirstSweepThroughVolumeComplete = false;
                                if (p_objScanParams.ScanType == TORTEZA.FileSystemItems.ScanType.QuickScan)
                                    objFileSystemReader.NormalScan(p_objScanParams);
                                else if (p_objScanParams.ScanType == TORTEZA.FileSystemItems.ScanType.FullScan)
                                {
                                    objFileSystemReader.FormattedScan(p_objScanParams);


                                    // A missing setting, or one that is not "true" or "false",
                                    // leaves the NTFS records on FAT and exFAT volumes alone.
                                    bool crossFormatSupported;
                                    if (bool.TryParse(ConfigurationManager.AppSettings["CrossFormatSupported"], out crossFormatSupported) && crossFormatSupported)
                                    {
                                        if (objFileSystemReader is FAT16Reader || objFileSystemReader is FAT32Reader || objFileSystemReader is exFATReader)
                                            ProcessNTFSonFATPartitions(objFileSystemReader);
                                    }

                                }

                                // The static set of processed disk offsets is emptied after the
                                // scan, so that the next scan does not skip those offsets.
                                if (RawDataReader.m_ProcessedDiskOffsets != null)
                                    RawDataReader.m_ProcessedDiskOffsets.Clear();
                            }
                            else
                            {
                                readFoldersFromDataBase();
                            }
                        }



                    }
                }
                catch (Exception ex)
                {
                    LoggerInstance.Error(ex.StackTrace);
                    LoggerInstance.Error(ex);
                }
            }

            LoggerInstance.Error("Test-5");
            if (eUpdatePercent != null)
            {
                eUpdatePercent(99);
                LoggerInstance.Error("UpdatePercent(99)");
            }
            // Writes the rows collected during the scan, or during the database read, before
            // recycle bin entries and folder IDs are processed.
            _DALInstance.commitTransaction();

            if (PrinoVex.Storage.ConfigurationSettings.IsRecycledBinFileNameShown)
                ProcessIEntries();

            _DALInstance.commitTransaction();

            // Folder IDs are updated only for a database built by this scan, not for one loaded
            // from disk.
            if (_scanningModeOn)
                if (_DALInstance.m_isDataBaseExists == false)
                    UpdateDatabaseForFolderID();


            if (eUpdatePercent != null)
            {
                eUpdatePercent(100);
                LoggerInstance.Error("UpdatePercent(100)");
            }
            CurrentPercentage = 0;
            _stopWatch.Stop();
            _isScanningInProgress = false;
            _scanningModeOn = false;
            return blnResult;
        }

        /// <summary>
        /// To Get the Partitions on the File System.
        /// </summary>
        /// <returns>List of Partitions.</returns>
        /// 
        public TORTEZA.FileSystemItems.PartitionInfo[] GetPartitions()
        {
            // Partitions are taken from the VMDK files found under FolderPath.
            return GetPartitionsFromSubFolderVMDK(FolderPath);
                
            
        }
        #endregion
    }
}
