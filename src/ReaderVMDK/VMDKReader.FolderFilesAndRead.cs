/*
 * Lists the folders and files of the partitions found in a virtual disk image and reads file
 * contents back. The data comes either from live per-partition readers or from rows saved in a
 * database, depending on ConfigurationSettings.IsDataBaseMode. Readers are held in
 * _fileSystemReaders keyed by reader ID. GetFolderFiles and Read find the right reader from the
 * ReaderId inside the folder or file ID, and reading goes through the shared SysFileIOMonitor
 * singleton along with the NumberOfBytesRead and m_objActiveTransferFile fields, which carry state
 * from one read call to the next. During a scan, items under a recycle bin path are gathered into
 * collections keyed by node number, and a FAT-type partition can be scanned again as NTFS starting
 * from stray record offsets.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using log4net;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;
using PrinoVex.IO;
using PrinoVex.Storage;
using PrinoVex.VMDKStorage;

namespace ReaderVMDK
{
    public partial class VMDKReader : IStorageReader, IDisposable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsFileDeleted(SysFile file)
        {
            bool ret = false;
            int ind = 0;
            int count = 0;
            string path = file.FolderPath;

            // Outside a scan nothing is recorded and false is returned.
            if (!_isScanningInProgress)
                return ret;
            // Drops the first two backslash-separated segments. For example,
            // A\B\Partition(NTFS)\$RECYCLE.BIN\x becomes Partition(NTFS)\$RECYCLE.BIN\x. When no
            // backslash is left, IndexOf gives -1 and Substring(0) leaves the path as it is. A
            // stop request ends the trimming early.
            while (count < 2)
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }
                ind = path.IndexOf('\\');
                path = path.Substring(ind + 1);
                count++;
            }
            // Both sides are lowercased, so the match ignores case. The pattern needs the
            // backslash after $RECYCLE.BIN, so the path must reach inside the bin folder.
            if (PrinoVex.Storage.ConfigurationSettings.IsRecycledBinFileNameShown && file != null && !string.IsNullOrEmpty(path) && (path.ToLower().Contains(@"Partition(FAT16)\$RECYCLE.BIN\".ToLower()) || path.ToLower().Contains(@"Partition(FAT32)\$RECYCLE.BIN\".ToLower()) || path.ToLower().Contains(@"Partition(exFAT)\$RECYCLE.BIN\".ToLower()) || path.ToLower().Contains(@"Partition(NTFS)\$RECYCLE.BIN\".ToLower())))
            {
                if (_allRecycleBinFiles == null) _allRecycleBinFiles = new Dictionary<long, SysFile>();
                if (!_allRecycleBinFiles.ContainsKey(file.FileID.FileNodeNumber)) _allRecycleBinFiles.Add(file.FileID.FileNodeNumber, file);

                if (file.Name.Length > 2 && file.Name[0] == '$' && (file.Name[1] == 'I' || file.Name[1] == 'i'))
                {
                    if (_allIFilesNodeNumbers == null) _allIFilesNodeNumbers = new HashSet<long>();
                    if (!_allIFilesNodeNumbers.Contains(file.FileID.FileNodeNumber)) _allIFilesNodeNumbers.Add(file.FileID.FileNodeNumber);
                    _DALInstance.Insert(file, null);
                }
                else if (file.Name.Length > 2 && file.Name[0] == '$' && (file.Name[1] == 'R' || file.Name[1] == 'r'))
                {
                    // _allRNodeNumbers is shared with IsFolderDeleted, so a $R file and a $R
                    // folder with the same node number end up as a single entry.
                    if (_allRNodeNumbers == null) _allRNodeNumbers = new HashSet<long>();
                    if (!_allRNodeNumbers.Contains(file.FileID.FileNodeNumber)) _allRNodeNumbers.Add(file.FileID.FileNodeNumber);
                }
                ret = true;
            }
            return ret;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsFolderDeleted(SysFolder folder)
        {
            bool ret = false;
            string path = folder.FolderPath;
            int count = 0;
            int ind = 0;
            if (!_isScanningInProgress)
                return ret;
            while (count < 2)
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }
                ind = path.IndexOf('\\');
                path = path.Substring(ind + 1);
                count++;
            }
            if (PrinoVex.Storage.ConfigurationSettings.IsRecycledBinFileNameShown && folder != null && !string.IsNullOrEmpty(path) && (path.ToLower().Contains(@"Partition(FAT16)\$RECYCLE.BIN\".ToLower()) || path.ToLower().Contains(@"Partition(FAT32)\$RECYCLE.BIN\".ToLower()) || path.ToLower().Contains(@"Partition(exFAT)\$RECYCLE.BIN\".ToLower()) || path.ToLower().Contains(@"Partition(NTFS)\$RECYCLE.BIN\".ToLower())))
            {
                if (_allRecycleBinFolders == null) _allRecycleBinFolders = new Dictionary<long, SysFolder>();
                if (!_allRecycleBinFolders.ContainsKey(folder.FolderID.FolderNodeNumber)) _allRecycleBinFolders.Add(folder.FolderID.FolderNodeNumber, folder);
                if (folder.Name.Length > 2 && folder.Name[0] == '$' && (folder.Name[1] == 'R' || folder.Name[1] == 'r'))
                {
                    if (_allRNodeNumbers == null) _allRNodeNumbers = new HashSet<long>();
                    if (!_allRNodeNumbers.Contains(folder.FolderID.FolderNodeNumber)) _allRNodeNumbers.Add(folder.FolderID.FolderNodeNumber);
                }
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Rebuilds every saved folder from the first table of getAllFoldersFromDatabase and raises
        /// each one through FileSystemReader_eFolderFoundEvent, just as a scan would, reporting
        /// progress on a 0 to 95 scale. Column positions 0 to 12 must match the query's order. A
        /// failed cast, for example on a DBNull value, ends the loop; it is logged and the
        /// remaining rows are not loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void readFoldersFromDataBase()
        {
            int previousPercentage = 0;
            int CurrentRow = 0;

            try
            {
                DataSet FolderDataset = _DALInstance.getAllFoldersFromDatabase();
                int TotalRowCount = FolderDataset.Tables[0].Rows.Count;

                foreach (DataRow r in FolderDataset.Tables[0].Rows)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }
                    // Counted before the row is converted, so the first row reports 1 of
                    // TotalRowCount and the last reaches 95.
                    CurrentRow++;

                    SysFolder folder = new SysFolder();

                    folder.Attributes = (int)r[0];
                    folder.Created = (DateTime)r[1];
                    folder.Deleted = (bool)r[2];
                    folder.FolderID = new FolderID();
                    folder.FolderID.FolderNodeNumber = (long)r[3];
                    folder.ParentFolderID = (long)r[4];
                    folder.FolderID.PartitionID = new PartitionId();
                    folder.FolderID.PartitionID.PartitionIdOrOffset = (long)r[5];
                    folder.FolderID.PartitionID.ReaderId = (string)r[6];
                    folder.FolderPath = (string)r[7];
                    folder.LastAccess = (DateTime)r[8];
                    folder.Modified = (DateTime)r[9];
                    folder.Name = (string)r[10];
                    folder.ShortName = (string)r[11];
                    folder.ContainItems = (bool)r[12];

                    FileSystemReader_eFolderFoundEvent(folder);

                    // The returned value becomes the new baseline, so each percentage is raised
                    // once. With 200 rows, rows 1 and 2 give 0, and row 3 gives 3*95/200 = 1 and
                    // raises 1.
                    previousPercentage = UpdateProgressPercent(TotalRowCount, previousPercentage, CurrentRow);


                }
            }
            catch (Exception _ex)
            {
                LoggerInstance.Error(_ex.StackTrace);
                LoggerInstance.Error(_ex.Message);
            }

        }
        /// <summary>
        /// Scales the current row to 95 with integer division and raises eUpdatePercent only when
        /// the result is above previousPercentage. The result is returned even when it is not
        /// higher, and also when raising the event throws. A zero total throws
        /// DivideByZeroException, which is swallowed, and 0 is returned, which resets the caller's
        /// baseline.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int UpdateProgressPercent(int totalrowCnt, int previousPercentage, int p_CurrentRow)
        {
            int percentProgress = 0;
            try
            {
                percentProgress = ((p_CurrentRow * 95) / totalrowCnt);
                if (percentProgress > previousPercentage)
                    this.eUpdatePercent(percentProgress);
            }
            catch (Exception)
            {
            }

            return percentProgress;
        }
        /// <summary>
        /// Tries to read a FAT16, FAT32 or exFAT partition as NTFS. It asks the FAT reader for
        /// stray record offsets, clones the reader's storage reader, partition info and sys reader,
        /// and builds an NTFSReader over those clones. For any other reader type, or when no
        /// offsets are obtained, false is returned. Scanning starts from the first offset whose
        /// item passes CheckForMFTOffset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessNTFSonFATPartitions(IFileSystemReader p_currentFileSystemReader)
        {
            LoggerInstance.Error("Test-5.I");
            bool ret = false;
            List<long> strayFileOffsets = null;
            IStorageReader storageReader = null;
            PartitionInfo PartInfo = null;
            ISysReader objReader = null;
            // ObtainStrayFileOffset and CloneReader are called on the concrete type, so each FAT
            // type is tested in turn.
            if (p_currentFileSystemReader is FAT16Reader)
                ret = (p_currentFileSystemReader as FAT16Reader).ObtainStrayFileOffset(out strayFileOffsets);
            else if (p_currentFileSystemReader is FAT32Reader)
                ret = (p_currentFileSystemReader as FAT32Reader).ObtainStrayFileOffset(out strayFileOffsets);
            else if (p_currentFileSystemReader is exFATReader)
                ret = (p_currentFileSystemReader as exFATReader).ObtainStrayFileOffset(out strayFileOffsets);

            if (ret)
            {
                try
                {
                    if (p_currentFileSystemReader is FAT16Reader)
                        ret = (p_currentFileSystemReader as FAT16Reader).CloneReader(out storageReader, out PartInfo, out objReader);
                    else if (p_currentFileSystemReader is FAT32Reader)
                        ret = (p_currentFileSystemReader as FAT32Reader).CloneReader(out storageReader, out PartInfo, out objReader);
                    else if (p_currentFileSystemReader is exFATReader)
                        ret = (p_currentFileSystemReader as exFATReader).CloneReader(out storageReader, out PartInfo, out objReader);


                    if (ret)
                    {
                        NTFSReader ntfsReader = new NTFSReader(storageReader, PartInfo, objReader);
                        // The key under which the new reader is registered differs from the FAT
                        // reader's own ID. For example, ID abc1 is stored as 1cba.
                        string originalReaderID = ntfsReader.ReaderID;
                        char[] charArray = ntfsReader.ReaderID.ToCharArray();
                        Array.Reverse(charArray);
                        string reversedReaderID = new string(charArray);
                        ntfsReader.ReaderID = reversedReaderID;
                        // A reader left under this key by an earlier call is replaced by the new
                        // one.
                        if (!_fileSystemReaders.ContainsKey(reversedReaderID))
                        {
                            _fileSystemReaders.Add(reversedReaderID, ntfsReader);
                        }
                        else
                        {
                            _fileSystemReaders.Remove(reversedReaderID);
                            _fileSystemReaders.Add(reversedReaderID, ntfsReader);
                        }
                        // Detaching before attaching ensures each handler is attached to this
                        // reader once, even if it was attached before.
                        ntfsReader.eFileFoundEvent -= FileSystemReader_eFileFoundEvent;
                        ntfsReader.eFolderFoundEvent -= FileSystemReader_eFolderFoundEvent;
                        ntfsReader.eUpdatePercent -= FileSystemReader_eUpdatePercent;


                        ntfsReader.eFileFoundEvent += FileSystemReader_eFileFoundEvent;
                        ntfsReader.eFolderFoundEvent += FileSystemReader_eFolderFoundEvent;
                        ntfsReader.eUpdatePercent += FileSystemReader_eUpdatePercent;

                        // Only the first offset that yields a named item passing CheckForMFTOffset
                        // is scanned, and the break ends the loop after it. An exception for one
                        // offset is swallowed and the next offset is tried. With an empty offset
                        // list, ret keeps the true value from CloneReader.
                        foreach (long strayFileOffset in strayFileOffsets)
                        {
                            try
                            {
                                object strayItem = null;
                                ret = ntfsReader.ProcessStrayFiles(strayFileOffset, out strayItem);
                                if (ret && strayItem != null)
                                {
                                    // A folder, or a file without a name, is no $MFT record.
                                    ret = ((strayItem as SysFile)?.Name != null || (strayItem as SysFolder)?.Name != null) && ntfsReader.CheckForMFTOffset(strayItem);
                                }
                                else
                                    ret = false;
                                if (ret)
                                {
                                    try
                                    {
                                        // Overwrites the cluster size held in the partition info
                                        // with the DefaultAllocationSize app setting. A missing or
                                        // non-numeric setting throws here, the catch below logs
                                        // it, and no scan runs.
                                        ntfsReader.CurrentPartitionInfo.BytesPerCluster = long.Parse(ConfigurationManager.AppSettings["DefaultAllocationSize"]);
                                        ntfsReader.StartScan(strayFileOffset);
                                    }
                                    catch (Exception _ex)
                                    {
                                        ntfsReader.ReaderID = originalReaderID;
                                        LoggerInstance.Error("Test-5Excep : " + _ex.StackTrace);
                                    }
                                    // Reached after every scan attempt, whether or not StartScan
                                    // threw, so ret stays true and no further offset is tried.
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Once the offsets are done, the reader's own ReaderID is set back to the
                        // original while its key in _fileSystemReaders stays reversed.
                        ntfsReader.ReaderID = originalReaderID;
                    }
                }
                catch (Exception _ex)
                {
                    LoggerInstance.Error(_ex.StackTrace);
                    LoggerInstance.Error(_ex);
                }
            }
            // True when a scan was attempted or when there were no offsets to try. False when the
            // type did not match, cloning failed, or the last offset tested did not pass.
            return ret;
        }
        /// <summary>
        /// Writes each folder ID collected in _lstAllFolderContainsItem through
        /// InsertIntoFolderItem, then makes one final call with -100. That final call happens even
        /// when the list is empty or a stop request ended the loop early. The finally block clears
        /// the list, so IDs not yet written when an exception occurs are dropped, not kept for a
        /// later call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateDatabaseForFolderID()
        {
            try
            {
                foreach (long folderid in _lstAllFolderContainsItem)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }
                    _DALInstance.InsertIntoFolderItem(folderid);
                }
                _DALInstance.InsertIntoFolderItem(-100);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            finally
            {
                _lstAllFolderContainsItem.Clear();
            }
        }

        /// <summary>
        /// Unlike the indexer used in GetFolderFiles and Read, this returns null instead of
        /// throwing for a null or empty ID, an empty or missing reader map, or an unknown ID.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IFileSystemReader GetFileSystemReaderFrom(string readerId)
        {
            IFileSystemReader objReader = null;
            if (!string.IsNullOrEmpty(readerId) && _fileSystemReaders != null && _fileSystemReaders.Count > 0 && _fileSystemReaders.ContainsKey(readerId))
                objReader = _fileSystemReaders[readerId];
            return objReader;
        }

        /// <summary>
        /// When FilePath is null or names no existing file, returns false and leaves
        /// SysReaderInstance as it was. Otherwise it creates a new SysReader on that path,
        /// replacing any earlier instance without disposing it here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Open()
        {
            bool ret = false;
            if (FilePath == null || !File.Exists(FilePath))
                return ret;
            SysReaderInstance = new SysReader(FilePath);
            ret = true;
            return ret;
        }
        /// <summary>
        /// Set only through Open in this code. Outside callers can read it but cannot replace it.
        /// </summary>
        private SysReader _sysReaderInstance;
        public SysReader SysReaderInstance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _sysReaderInstance; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { _sysReaderInstance = value; }
        }


        /// <summary>
        /// Lists one folder's contents through the found-file events. In disk mode the partition's
        /// reader walks the folder; in database mode each row of getFolderFilesFromDataBase becomes
        /// a SysFile. Returns false only when an exception is logged. With no readers registered it
        /// returns true having listed nothing. CurrentPercentage is reset to 0 on every path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetFolderFiles(FolderID p_objFolderID, string FolderPath)
        {
            bool ret = true;
            // Cleared first so that a stop requested during an earlier call does not cancel this
            // one.
            _isStopGetFolderObjects = false;
            IFileSystemReader objReader = null;
            try
            {
                if (_fileSystemReaders != null && _fileSystemReaders.Count > 0)
                {
                    // An unknown ReaderId makes the indexer throw KeyNotFoundException, which is
                    // logged, and false is returned.
                    objReader = _fileSystemReaders[p_objFolderID.PartitionID.ReaderId];
                    if (!PrinoVex.Storage.ConfigurationSettings.IsDataBaseMode)
                    {
                        // In disk mode, the reader found under the folder's reader ID lists it. Its
                        // own ID can differ: the cross-format NTFS reader is found under its FAT
                        // reader's ID reversed, and shares that reader's partition and ID.
                        if (objReader != null)
                        {
                            objReader.GetFolderObjects(p_objFolderID);
                        }
                    }
                    else
                    {
                        // The folder's ID and path select the rows. Columns 0 to 17 must follow
                        // the order used below, and a failed cast ends the listing with a return
                        // of false.
                        DataSet FilesDataSet = _DALInstance.getFolderFilesFromDataBase(p_objFolderID, FolderPath);
                        foreach (DataRow r in FilesDataSet.Tables[0].Rows)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }
                            DataSet dsDataRunAttri = null;
                            SysFile sysFile = new SysFile();

                            sysFile.ActualSize = (long)r[0];
                            sysFile.Attributes = (int)r[1];
                            sysFile.Created = (DateTime)r[2];
                            sysFile.Deleted = (bool)r[3];
                            sysFile.FileID = new FileID();
                            sysFile.FileID.FileNodeNumber = (long)r[4];
                            sysFile.FileID.ParentFolderID = new FolderID();
                            sysFile.FileID.ParentFolderID.FolderNodeNumber = (long)r[5];
                            sysFile.FileID.ParentFolderID.PartitionID = new PartitionId();
                            sysFile.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset = (long)r[6];
                            sysFile.FileID.ParentFolderID.PartitionID.ReaderId = (string)r[7];

                            sysFile.FolderPath = (string)r[8];
                            sysFile.IsDataResident = (bool)r[9];
                            sysFile.LastAccess = (DateTime)r[10];
                            sysFile.Modified = (DateTime)r[11];
                            sysFile.Name = (string)r[12];

                            // Column 13 is kept as is for resident files. The read methods later
                            // cast it to long as the offset of the data inside the 1024-byte
                            // record, so it must hold a long for those rows.
                            sysFile.VMReaderStream = r[13];

                            if (!sysFile.IsDataResident)
                            {
                                // Non-resident files replace that value with their data runs.
                                // Column 17 is used only as the key for this lookup.
                                dsDataRunAttri = _DALInstance.getDataRunAttributesFromDataBase((string)r[17]);
                                List<DataRunAttribute> lstDataRunAttr = getAllDataRunsAttributes(dsDataRunAttri);
                                sysFile.VMReaderStream = lstDataRunAttr;
                            }

                            sysFile.ShortName = (string)r[14];
                            sysFile.SizeOnDisk = (long)r[15];
                            // ReaderStream must likewise hold a long for resident files, because
                            // the read methods cast it to the disk offset of the record.
                            sysFile.ReaderStream = r[16];


                            FileSystemReader_eFileFoundEvent(sysFile);

                        }
                    }
                }
            }
            catch (Exception _ex)
            {
                LoggerInstance.Error(_ex.StackTrace);
                LoggerInstance.Error(_ex.Message);
                ret = false;
            }

            CurrentPercentage = 0;
            return ret;
        }


        /// <summary>
        /// Picks the partition reader from the ReaderId in the file's parent folder ID and calls
        /// the read method for its type, testing NTFS, FAT32, FAT16, exFAT and data carving in that
        /// order. Returns the length of the buffer produced, or -1 when the ID is unknown, the type
        /// matches none of these, or a read throws. p_lngOffset is not passed on; non-resident
        /// reads take their position from NumberOfBytesRead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize, string FilePath)
        {
            int ret = -1;
            // Set before the try so that the out parameter is assigned even when the reader lookup
            // throws.
            p_btBuffer = null;

            try
            {
                IFileSystemReader objFileSystemReader = _fileSystemReaders[p_objFileID.ParentFolderID.PartitionID.ReaderId];
                if (objFileSystemReader is NTFSReader)
                {
                    ret = ReadFromNTFS(objFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (objFileSystemReader is FAT32Reader)
                {
                    ret = ReadFromFAT32(objFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (objFileSystemReader is FAT16Reader)
                {
                    ret = ReadFromFAT16(objFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (objFileSystemReader is exFATReader)
                {
                    ret = ReadFromexFAT(objFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }
                else if (objFileSystemReader is DataCaving)
                {
                    ret = ReadFromDataCaving(objFileSystemReader, p_objFileID, out p_btBuffer, p_intSize, FilePath);
                }

            }
            catch (Exception _ex)
            {
                LoggerInstance.Error(_ex.StackTrace);
                LoggerInstance.Error(_ex);
            }


            return ret;
        }
        /// <summary>
        /// Reads a file through the SysFileIOMonitor singleton, which is given the file from
        /// GetFile and this reader before any data is read. Resident data is cut out of the file's
        /// record; non-resident data comes from GetDataBufferFromNonResidentData, one buffer per
        /// call. Returns the buffer length, or -1 when the non-resident read reports failure or
        /// anything throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromNTFS(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;

            try
            {
                PrinoVex.Storage.NTFSReader ntfsReader = currentFileSystemReader as PrinoVex.Storage.NTFSReader;
                // The monitor is a single shared instance, so its CurrentSysFile is overwritten on
                // every read call.
                SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
                objFileMonitor.CurrentSysFile = GetFile(p_objFileID);
                objFileMonitor.StorageReaderInstance = this;

                if (objFileMonitor.CurrentSysFile.IsDataResident)
                {

                    long datalen = objFileMonitor.CurrentSysFile.ActualSize;
                    // Resident data sits inside a 1024-byte record read at ReaderStream. The
                    // record goes through RemoveSequenceNumber before the copy, and then
                    // ActualSize bytes are taken from offset VMReaderStream. For example,
                    // VMReaderStream 24 and ActualSize 100 return bytes 24 to 123. If offset plus
                    // size passes the buffer end, Array.Copy throws, the catch logs it, and -1 is
                    // returned.
                    long fileNodenumber = objFileMonitor.CurrentSysFile.FileID.FileNodeNumber;
                    long readerstream = (long)objFileMonitor.CurrentSysFile.ReaderStream;
                    ret = ntfsReader.CurrentSysStorageReaderInstance.Read(out p_btBuffer, readerstream, 1024);
                    RemoveSequenceNumber(ref p_btBuffer);
                    byte[] responseBytes = new byte[datalen];
                    Array.Copy(p_btBuffer, (long)objFileMonitor.CurrentSysFile.VMReaderStream, responseBytes, 0L, datalen);
                    p_btBuffer = responseBytes;
                    currentOffset = p_btBuffer.Length;
                }
                else
                {
                    // NumberOfBytesRead is passed by ref so that successive calls for one file
                    // continue where the previous call stopped. It is reset only when the tracked
                    // file changes to a different node number.
                    if (m_objActiveTransferFile != null)
                        if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                        {
                            // The tracker switches only when one is already set. While
                            // m_objActiveTransferFile is null, NumberOfBytesRead is not reset
                            // between files.
                            m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                            NumberOfBytesRead = 0;
                        }
                    ret = objFileMonitor.GetDataBufferFromNonResidentData(ntfsReader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                    // When the call reports failure, currentOffset stays -1 even if a buffer came
                    // back.
                    if (ret)
                        currentOffset = p_btBuffer.Length;
                }
            }
            catch (Exception _ex)
            {
                LoggerInstance.Error(_ex.StackTrace);
                LoggerInstance.Error(_ex);
            }

            return currentOffset;
        }
        /// <summary>
        /// Follows the same steps as the overload above, except that GetFile also receives FilePath
        /// to find the file. Read calls this overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromNTFS(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;

            try
            {
                PrinoVex.Storage.NTFSReader ntfsReader = currentFileSystemReader as PrinoVex.Storage.NTFSReader;
                SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
                objFileMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
                objFileMonitor.StorageReaderInstance = this;

                if (objFileMonitor.CurrentSysFile.IsDataResident)
                {

                    long datalen = objFileMonitor.CurrentSysFile.ActualSize;
                    long fileNodenumber = objFileMonitor.CurrentSysFile.FileID.FileNodeNumber;
                    long readerstream = (long)objFileMonitor.CurrentSysFile.ReaderStream;
                    ret = ntfsReader.CurrentSysStorageReaderInstance.Read(out p_btBuffer, readerstream, 1024);
                    RemoveSequenceNumber(ref p_btBuffer);
                    byte[] responseBytes = new byte[datalen];
                    Array.Copy(p_btBuffer, (long)objFileMonitor.CurrentSysFile.VMReaderStream, responseBytes, 0L, datalen);
                    p_btBuffer = responseBytes;
                    currentOffset = p_btBuffer.Length;
                }
                else
                {
                    if (m_objActiveTransferFile != null)
                        if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                        {
                            m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                            NumberOfBytesRead = 0;
                        }
                    ret = objFileMonitor.GetDataBufferFromNonResidentData(ntfsReader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                    if (ret)
                        currentOffset = p_btBuffer.Length;
                }
            }
            catch (Exception _ex)
            {
                LoggerInstance.Error(_ex.StackTrace);
                LoggerInstance.Error(_ex);
            }

            return currentOffset;
        }

        /// <summary>
        /// Follows the NTFS read steps using the DataCaving reader's storage. Resident data is
        /// taken from a 1024-byte record at ReaderStream after RemoveSequenceNumber, starting at
        /// the offset held in VMReaderStream. Non-resident data goes through
        /// GetDataBufferFromNonResidentData with the shared NumberOfBytesRead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromDataCaving(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;

            try
            {
                DataCaving dataCavingReader = currentFileSystemReader as DataCaving;
                SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
                objFileMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
                objFileMonitor.StorageReaderInstance = this;

                if (objFileMonitor.CurrentSysFile.IsDataResident)
                {

                    long datalen = objFileMonitor.CurrentSysFile.ActualSize;
                    long fileNodenumber = objFileMonitor.CurrentSysFile.FileID.FileNodeNumber;
                    long readerstream = (long)objFileMonitor.CurrentSysFile.ReaderStream;
                    ret = dataCavingReader.CurrentSysStorageReaderInstance.Read(out p_btBuffer, readerstream, 1024);
                    RemoveSequenceNumber(ref p_btBuffer);
                    // datalen is ActualSize, so a resident file of size 0 yields an empty buffer
                    // and a return of 0, as long as the offset lies within the record.
                    byte[] responseBytes = new byte[datalen];
                    Array.Copy(p_btBuffer, (long)objFileMonitor.CurrentSysFile.VMReaderStream, responseBytes, 0L, datalen);
                    p_btBuffer = responseBytes;
                    currentOffset = p_btBuffer.Length;
                }
                else
                {
                    if (m_objActiveTransferFile != null)
                        if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                        {
                            m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                            NumberOfBytesRead = 0;
                        }
                    ret = objFileMonitor.GetDataBufferFromNonResidentData(dataCavingReader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                    if (ret)
                        currentOffset = p_btBuffer.Length;
                }
            }
            catch (Exception _ex)
            {
                LoggerInstance.Error(_ex.StackTrace);
                LoggerInstance.Error(_ex);
            }

            return currentOffset;
        }

        /// <summary>
        /// Reads only non-resident data; for a file marked resident nothing is read, the buffer
        /// stays null and -1 is returned. Unlike the NTFS read, nothing here is wrapped in
        /// try/catch, so a failure in GetFile or in the read passes to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromFAT32(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;
            FAT32Reader Fat32Reader = currentFileSystemReader as FAT32Reader;
            SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
            objFileMonitor.CurrentSysFile = GetFile(p_objFileID);
            objFileMonitor.StorageReaderInstance = this;
            if (!objFileMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                        NumberOfBytesRead = 0;
                    }
                ret = objFileMonitor.GetDataBufferFromNonResidentData(Fat32Reader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                if (ret)
                    currentOffset = p_btBuffer.Length;
            }
            return currentOffset;
        }

        /// <summary>
        /// Same as the FAT32 overload above, with FilePath passed to GetFile. Read calls this
        /// overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromFAT32(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;
            FAT32Reader Fat32Reader = currentFileSystemReader as FAT32Reader;
            SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
            objFileMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
            objFileMonitor.StorageReaderInstance = this;
            if (!objFileMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                        NumberOfBytesRead = 0;
                    }
                ret = objFileMonitor.GetDataBufferFromNonResidentData(Fat32Reader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                if (ret)
                    currentOffset = p_btBuffer.Length;
            }
            return currentOffset;
        }

        /// <summary>
        /// exFAT counterpart of the FAT32 read: non-resident data only, -1 and a null buffer for
        /// resident files, and no local exception handling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromexFAT(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;
            exFATReader exFatReader = currentFileSystemReader as exFATReader;
            SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
            objFileMonitor.CurrentSysFile = GetFile(p_objFileID);
            objFileMonitor.StorageReaderInstance = this;
            if (!objFileMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                        NumberOfBytesRead = 0;
                    }
                ret = objFileMonitor.GetDataBufferFromNonResidentData(exFatReader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                if (ret)
                    currentOffset = p_btBuffer.Length;
            }
            return currentOffset;
        }

        /// <summary>
        /// Same as the exFAT overload above, with FilePath passed to GetFile. Read calls this
        /// overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromexFAT(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize, string FilePath)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;
            exFATReader exFatReader = currentFileSystemReader as exFATReader;
            SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
            objFileMonitor.CurrentSysFile = GetFile(p_objFileID, FilePath);
            objFileMonitor.StorageReaderInstance = this;
            if (!objFileMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                        NumberOfBytesRead = 0;
                    }
                ret = objFileMonitor.GetDataBufferFromNonResidentData(exFatReader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                if (ret)
                    currentOffset = p_btBuffer.Length;
            }
            return currentOffset;
        }

        /// <summary>
        /// FAT16 counterpart of the FAT32 read, using the same shared tracker and
        /// NumberOfBytesRead. It reads non-resident data only and otherwise returns -1 with a null
        /// buffer. Exceptions pass to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadFromFAT16(IFileSystemReader currentFileSystemReader, FileID p_objFileID, out byte[] p_btBuffer, int p_intSize)
        {
            bool ret = true;
            int currentOffset = -1;
            p_btBuffer = null;
            FAT16Reader Fat16Reader = currentFileSystemReader as FAT16Reader;
            SysFileIOMonitor objFileMonitor = SysFileIOMonitor.Instance();
            objFileMonitor.CurrentSysFile = GetFile(p_objFileID);
            objFileMonitor.StorageReaderInstance = this;

            if (!objFileMonitor.CurrentSysFile.IsDataResident)
            {
                if (m_objActiveTransferFile != null)
                    if (m_objActiveTransferFile.FileID == null || m_objActiveTransferFile.FileID.FileNodeNumber != objFileMonitor.CurrentSysFile.FileID.FileNodeNumber)
                    {
                        m_objActiveTransferFile = objFileMonitor.CurrentSysFile;
                        NumberOfBytesRead = 0;
                    }
                ret = objFileMonitor.GetDataBufferFromNonResidentData(Fat16Reader.CurrentSysStorageReaderInstance, objFileMonitor.CurrentSysFile, out p_btBuffer, ref NumberOfBytesRead);
                if (ret)
                    currentOffset = p_btBuffer.Length;
            }
            return currentOffset;
        }
    }
}
