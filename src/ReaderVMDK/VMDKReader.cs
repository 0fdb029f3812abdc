namespace ReaderVMDK
{
    using TORTEZA.FileSystemItems;
    using TORTEZA.FileSystemReader;
    using TORTEZA.Storage;
    using log4net;
    using Microsoft.Win32.SafeHandles;
    using ReaderVMDK.CoreVMDK;
    using StorageDAL;
    using PrinoVex.IO;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    public partial class VMDKReader : IStorageReader, IDisposable
    {
        private static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(VMDKReader));
        public bool _scanningModeOn;
        public static Dictionary<string, IFileSystemReader> fileSystemReaders = new Dictionary<string, IFileSystemReader>();
        public const long OrphanFolderNodeNumber = -1;
        public const long RootFolderNodeNumberInVMDK = 0;
        private long NumberOfBytesRead;
        private static int CurrentPercentage;
        private int driveLetter;
        private Stopwatch _stopWatch;
        public StorageDAL.DataAccessLayerClass _DALInstance;
        public static SysFile m_objActiveTransferFile = new SysFile();

        public event FileFound eFileFound;
        public event FolderFound eFolderFound;
        public event UpdateProgress eUpdatePercent;
        public event PartitionFound ePartitionFound;
        /// <summary>
        /// volatile so that a stop request set on another thread is seen by the scanning loop
        /// without being cached.
        /// </summary>
        private volatile bool _isStopScan;
        private bool _isScanningInProgress;
        private bool _isStopGetFolderObjects;
        private List<long> _lstAllFolderContainsItem;
        private PartitionInfo[] _partitionTable;
        private Dictionary<string, IFileSystemReader> _fileSystemReaders;
        private HashSet<long> _partitionOffsets;
        private HashSet<long> _partitionExtendedOffsets;
        private StorageParams _objStorageParams;

        private List<DescriptorFileEntry> m_diskDataBase = new List<DescriptorFileEntry>();
        private List<ExtentDescriptor> m_Extents = new List<ExtentDescriptor>();
        private readonly List<DescriptorFileEntry> m_header = new List<DescriptorFileEntry>();
        private Dictionary<string, SysReader> m_SysReaderObject = new Dictionary<string, SysReader>();
        private Dictionary<string, VMDKFileinfo> m_VMDKFileinfoUnderFolder = new Dictionary<string, VMDKFileinfo>();

        private uint? m_grainTableStartSector = null;

        private long Extended13HBlock_OffsetInSector = 0;
        private long[] DefaultOffsets = new long[] { 1152, 1407, 7488 };

        private List<long> m_ListNextPartitionOffset = null;
        #region | Recycle Bin Releted Fields |
        /// <summary>
        /// Use for storing all recycle bin folders with In file system folder index as a key.
        /// </summary>
        private Dictionary<long, SysFolder> _allRecycleBinFolders = null;
        /// <summary>
        /// Use for storing all pending Recycle bin folders with In file system folder index as a key.
        /// </summary>
        private Dictionary<long, SysFolder> _allRecycleBinPendingFolders = null;
        /// <summary>
        /// Use for storing all indexed files with In file system file index as a key.
        /// This is just required while configuring recycle bin so , everytime we check for Somefile of $r we
        /// don't need to parse from mft table again, just get that from this collection . and extract file name from that.
        /// </summary>
        private Dictionary<long, SysFile> _allRecycleBinFiles = null;

        /// <summary>
        /// This is just required while configuring recycle bin so , everytime we check for Somefile of $r. 
        /// So , we check that , there is RecycleBin Folder exits that refers this file.
        /// </summary>
        private HashSet<long> _allIFilesNodeNumbers = null;

        /// <summary>
        /// This is just required while configuring recycle bin so , everytime we check for Somefile of $r. 
        /// So before going for extracting information from file we check that , $r folder should be of NTFS Recycle bin Folder. 
        /// </summary>
        private HashSet<long> _allRNodeNumbers = null;


        #endregion


        public VMDKReader(StorageParams p_objStorageParams)
        {
            _scanningModeOn = false;
            _DALInstance = null;
            NumberOfBytesRead = 0;
            driveLetter = 'Z';
            _stopWatch = new Stopwatch();
            _isStopScan = false;
            _isScanningInProgress = false;
            _isStopGetFolderObjects = false;
            _lstAllFolderContainsItem = null;
            _partitionTable = null;
            _fileSystemReaders = null;
            _partitionOffsets = null;
            _partitionExtendedOffsets = null;

            // The log4net configuration is loaded again each time a reader is constructed.
            log4net.Config.XmlConfigurator.Configure();

            this._objStorageParams = p_objStorageParams;

            PrinoVex.Storage.ConfigurationSettings.InitializeSettings();

            // Each instance gets a new id, so a reader id stored with earlier scan rows does not
            // match a later instance.
            ReaderID = Guid.NewGuid().ToString();
        }


        /// <summary>
        /// Detecting VMDK file type from folder path.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private DiskCreateType DetectVMDKFileType(string FolderPath)
        {
            string ParentDescriptorFile = string.Empty;
            DiskCreateType diskType = DiskCreateType.None;
            DirectoryInfo directoryInfo = null;
            FileInfo[] filesInfo = null;
            List<string> lstextentfiles = new List<string>();

            try
            {
                directoryInfo = new DirectoryInfo(FolderPath);
                filesInfo = directoryInfo.GetFiles("*.vmdk");

                foreach (var fileInfo in filesInfo)
                {
                    List<string> lines = new List<string>();
                    using (StreamReader fileStream = new StreamReader(fileInfo.FullName))
                    {
                        string line = "";
                        // Reading starts at byte 512. The position is set before the first
                        // ReadLine, while the StreamReader has not yet buffered anything, so the
                        // first line comes from that offset and not from byte 0.
                        fileStream.BaseStream.Position = 512;
                        var currentPos = fileStream.BaseStream.Position;


                        while ((line = fileStream.ReadLine()) != null)
                        {
                            Console.Write("{0:d3} ", currentPos);
                            lines.Add(line);
                            // At most 21 lines are kept per file. A descriptor that runs longer is
                            // parsed only up to that point.
                            if (lines.Count > 20)
                                break;
                        }
                    }

                    string[] descLines = lines.ToArray();

                    // processDescLines appends to the shared m_header, m_diskDataBase and
                    // m_Extents lists, so these must be empty on entry. The reset at the end of
                    // the loop body keeps them empty between files.
                    if (processDescLines(descLines) == true)
                    {
                        foreach (var item in m_header)
                        {
                            if (item.Key == "createType")
                            {
                                diskType = ParseCreateType(item.Value);

                                VMDKFileinfo objvmdkFileInfo = new VMDKFileinfo();
                                objvmdkFileInfo.Type = diskType;
                                objvmdkFileInfo.diskDataBase.AddRange(m_diskDataBase);
                                objvmdkFileInfo.header.AddRange(m_header);
                                objvmdkFileInfo.Extents.AddRange(m_Extents);
                                // The key is FileInfo.FullName. Dictionary.Add throws on a
                                // duplicate key, for example when the same folder is scanned twice
                                // on one instance; the catch below then ends the scan of the
                                // remaining files.
                                m_VMDKFileinfoUnderFolder.Add(fileInfo.FullName, objvmdkFileInfo);
                                break;
                            }
                        }
                    }

                    // If descriptor file is corrupted then the processDescLines() method failed to get the Disk type.
                    // Under such cirmcumtances, we should derive the lmostly disk type by searching other files. 
                    // We should use FindDescriptorFile() method to search inside a directory to get a descriptor file and process that descriptor file to get disk type.
                    if (diskType == DiskCreateType.None)
                    {
                        // If the file's own header gave no createType, the smallest .vmdk in the
                        // folder is taken as the descriptor. The result is the same for every
                        // file, because the folder listing does not change inside the loop.
                        ParentDescriptorFile = FindDescriptorFile(filesInfo);

                        // The descriptor is parsed into the same lists, after any entries already
                        // added from this file's own partial parse. The descriptor itself is not
                        // parsed again; the lists are reset at the end of the loop body either way.
                        if (fileInfo.FullName != ParentDescriptorFile && ProcessDescriptorFile(ParentDescriptorFile))
                        {
                            foreach (var item in m_header)
                            {
                                if (item.Key == "createType")
                                {
                                    diskType = ParseCreateType(item.Value);

                                    VMDKFileinfo objvmdkFileInfo = new VMDKFileinfo();
                                    objvmdkFileInfo.Type = diskType;
                                    objvmdkFileInfo.diskDataBase.AddRange(m_diskDataBase);
                                    objvmdkFileInfo.header.AddRange(m_header);
                                    objvmdkFileInfo.Extents.AddRange(m_Extents);
                                    // Extent names are gathered across all files without
                                    // duplicates. They are used after the loop to drop extent
                                    // files that were registered as disks of their own.
                                    foreach (var extentFile in m_Extents)
                                    {
                                        if (!lstextentfiles.Contains(extentFile.FileName))
                                            lstextentfiles.Add(extentFile.FileName);
                                    }
                                    m_VMDKFileinfoUnderFolder.Add(fileInfo.FullName, objvmdkFileInfo);
                                    break;
                                }
                            }
                        }
                    }
                    // diskType is reset on every pass. The detected types are therefore kept in
                    // m_VMDKFileinfoUnderFolder, and this method's return value is not where they
                    // are reported.
                    diskType = DiskCreateType.None;
                    m_header.Clear();
                    m_diskDataBase.Clear();
                    m_Extents.Clear();
                }

                foreach (var extentFile in lstextentfiles)
                {

                    // The first extent name collected stays registered. Every later extent name is
                    // removed from the dictionary so that it is not handled as a separate disk.
                    if (extentFile == lstextentfiles[0])
                        continue;

                    // Built from the folder's full name, as FileInfo.FullName is, so it matches
                    // whether FolderPath ends with a separator or not.
                    string fullPath = Path.Combine(directoryInfo.FullName, extentFile);

                    if (m_VMDKFileinfoUnderFolder.ContainsKey(fullPath))
                        m_VMDKFileinfoUnderFolder.Remove(fullPath);
                }

            }
            catch (Exception ex)
            {

                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return diskType;
        }
        /// <summary>
        /// This method should executed, if can not parse the Descriptor file, this might scenario due to corroupted descriptor file.
        /// </summary>
        /// <param name="FolderPath"></param>
        /// <returns></returns>
        private DiskCreateType DetectVMDKFileTypeForCorruptedDescriptorFile(string FolderPath)
        {

            long bootSectoroffsetInMonolithicSparseFile = 0;
            DiskCreateType diskType = DiskCreateType.None;
            DirectoryInfo directoryInfo = null;
            FileInfo[] filesInfo = null;

            try
            {
                directoryInfo = new DirectoryInfo(FolderPath);
                filesInfo = directoryInfo.GetFiles("*.vmdk");

                // The flat check runs first, so a file with a boot signature in its first sector
                // is never tested for the sparse layout.
                for (int iLoop = 0; iLoop < filesInfo.Length; iLoop++)
                {
                    // Each file starts from 0, so an offset found in an earlier sparse file is not
                    // carried over.
                    bootSectoroffsetInMonolithicSparseFile = 0;
                    // if the file is monolithic flat file with boot signature at the 511 , 512 position.
                    if (isMonolithicFlatFileType(filesInfo[iLoop].FullName))
                    {
                        ExtentDescriptor extentDesc = new ExtentDescriptor(ExtentAccess.ReadOnly, filesInfo[iLoop].Length, ExtentType.Flat, filesInfo[iLoop].Name, 0);
                        m_Extents.Add(extentDesc.SetOffset(extentDesc, bootSectoroffsetInMonolithicSparseFile));
                        diskType = DiskCreateType.MonolithicFlat;
                    }
                    else if (isMonolithicSparseFileType(filesInfo[iLoop].FullName, ref bootSectoroffsetInMonolithicSparseFile)) // File must contain VMDK signature
                    {
                        ExtentDescriptor extentDesc = new ExtentDescriptor(ExtentAccess.ReadOnly, filesInfo[iLoop].Length, ExtentType.Flat, filesInfo[iLoop].Name, 0);
                        m_Extents.Add(extentDesc.SetOffset(extentDesc, bootSectoroffsetInMonolithicSparseFile));
                        diskType = DiskCreateType.MonolithicSparse;
                    }
                }
            }
            catch (Exception ex)
            {

                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            // The result is the type of the last file that matched either check, or None if no
            // file matched.
            return diskType;
        }

        /// <summary>
        /// Check, whether the specified file is monolithic flat file or not,
        /// by looking for a boot signature in the first sector of the file.
        /// </summary>
        /// <param name="p_FilePath"></param>
        /// <returns></returns>
        private bool isMonolithicFlatFileType(string p_FilePath)
        {
            try
            {
                using (BinaryReader binaryReader = new BinaryReader(new FileStream(p_FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    Byte[] buffer = new byte[512];
                    // A file shorter than 512 bytes leaves the rest of the buffer zeroed.
                    binaryReader.Read(buffer, 0, 512);

                    if (IsBootSignatureFound(ref buffer))
                        return true;
                }

            }
            catch (Exception ex)
            {

                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Check, whether the specified file is Monolithic Sparse File type or not.
        /// The first sector must contain the VMDK signature. The sector number stored at offset 64 is then read,
        /// and if a boot signature is found at that sector, its byte offset is returned.
        /// </summary>
        /// <param name="p_FilePath"></param>
        /// <returns>Returns True if the specified FilePath is Monolithic sparse type , otherwise false.</returns>
        private bool isMonolithicSparseFileType(string p_FilePath, ref long p_BootSectorOffset)
        {
            try
            {
                using (BinaryReader binaryReader = new BinaryReader(new FileStream(p_FilePath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    Byte[] buffer = new byte[512];
                    binaryReader.Read(buffer, 0, 512);

                    if (IsVMDKFileSignatureFound(ref buffer))
                    {
                        binaryReader.BaseStream.Position = 64;
                        // The sector number is read as a little-endian Int32 at byte 64, and the
                        // byte position is that number times 512. For example, 21 gives 10752. The
                        // multiplication is done in long, so it cannot overflow. A negative value
                        // makes the Position setter throw, and the catch then returns false.
                        long overHeadSector = binaryReader.ReadInt32(); //get the sector no.
                        binaryReader.BaseStream.Position = overHeadSector * 512; // get byte position to seek to
                        binaryReader.Read(buffer, 0, 512);
                        if (IsBootSignatureFound(ref buffer))
                        {
                            p_BootSectorOffset = (overHeadSector * 512);
                            return true;
                        }
                        else
                        {
                            // The VMDK signature alone is enough to report a sparse file. In that
                            // case p_BootSectorOffset is left as the caller passed it.
                            return true;
                        }
                    }


                }


            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Detect the disk type by reading the descriptor of the specified VMDK file.
        /// </summary>
        /// <returns></returns>
        private DiskCreateType DetectVMDKFileType(FileInfo fileInfo)
        {
            DiskCreateType diskType = DiskCreateType.None;

            try
            {
                #region | Parse Descriptor File Contents |

                List<string> lines = new List<string>();
                // m_header is appended to here and is not cleared, so a createType left over from
                // an earlier parse is found before this file's own entry.
                using (StreamReader fileStream = new StreamReader(fileInfo.FullName))
                {
                    string line = "";
                    fileStream.BaseStream.Position = 512;
                    var currentPos = fileStream.BaseStream.Position;


                    while ((line = fileStream.ReadLine()) != null)
                    {
                        Console.Write("{0:d3} ", currentPos);
                        lines.Add(line);
                        if (lines.Count > 20)
                            break;
                    }
                }

                #endregion

                string[] descLines = lines.ToArray();

                if (processDescLines(descLines) == true)
                {
                    foreach (var item in m_header)
                    {
                        if (item.Key == "createType")
                        {
                            diskType = ParseCreateType(item.Value);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }

            return diskType;
        }

        private static DiskCreateType ParseCreateType(string value)
        {
            // Matching is exact and case-sensitive. Any other spelling maps to None.
            switch (value)
            {
                case "fullDevice":
                    return DiskCreateType.FullDevice;
                case "monolithicFlat":
                    return DiskCreateType.MonolithicFlat;
                case "monolithicSparse":
                    return DiskCreateType.MonolithicSparse;
                case "partitionedDevice":
                    return DiskCreateType.PartitionedDevice;
                case "streamOptimized":
                    return DiskCreateType.StreamOptimized;
                case "twoGbMaxExtentFlat":
                    return DiskCreateType.TwoGbMaxExtentFlat;
                case "twoGbMaxExtentSparse":
                    return DiskCreateType.TwoGbMaxExtentSparse;
                case "vmfs":
                    return DiskCreateType.Vmfs;
                case "vmfsPassthroughRawDeviceMap":
                    return DiskCreateType.VmfsPassthroughRawDeviceMap;
                case "vmfsRaw":
                    return DiskCreateType.VmfsRaw;
                case "vmfsRawDeviceMap":
                    return DiskCreateType.VmfsRawDeviceMap;
                case "vmfsSparse":
                    return DiskCreateType.VmfsSparse;
                default:
                    return DiskCreateType.None;
            }
        }
        /// <summary>
        /// Read and process the Descriptor file
        /// </summary>
        /// <param name="p_DescFilePath"></param>
        /// <returns></returns>
        private bool ProcessDescriptorFile(string p_DescFilePath)
        {
            string[] pathContents = null;
            bool isprocessdeslinessucceeded = false;
            try
            {

                // An empty path returns false without reading anything. A null path passes this
                // test, and ReadAllLines then throws; the catch turns that into false.
                if (string.Empty != p_DescFilePath)
                {
                    // The whole file is read, and no limit is placed on the number of lines.
                    pathContents = System.IO.File.ReadAllLines(p_DescFilePath);

                    isprocessdeslinessucceeded = processDescLines(pathContents);
                }

            }
            catch (Exception ex)
            {

                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }

            return isprocessdeslinessucceeded;
        }

        private bool processDescLines(string[] p_descFilelines)
        {
            bool isSucceeded = false;
            try
            {
                for (int i = 0; i < p_descFilelines.Length; i++)
                {
                    // Empty lines are ignored

                    string currLine = p_descFilelines[i];
                    // An empty input array parses nothing and still reports success.
                    if (currLine.Length > 0)
                    {
                        // Ordinal and case-sensitive: only upper-case access keywords start an
                        // extent line, and every other non-empty line is parsed as a key/value
                        // entry.
                        if (currLine.StartsWith("RW", StringComparison.Ordinal) ||
                        currLine.StartsWith("RDONLY", StringComparison.Ordinal) ||
                        currLine.StartsWith("NOACCESS", StringComparison.Ordinal))
                        {
                            bool existsextent = m_Extents.Any(x => x.FileName == ExtentDescriptor.Parse(currLine).FileName);

                            if (!existsextent)
                            {
                                m_Extents.Add(ExtentDescriptor.Parse(currLine));
                            }
                        }
                        else
                        {
                            DescriptorFileEntry diskBaseEntry = DescriptorFileEntry.Parse(currLine);
                            // Keys with the "ddb." prefix form the disk database. All other keys
                            // go to the header, where createType is looked up.
                            if (diskBaseEntry.Key.StartsWith("ddb.", StringComparison.Ordinal))
                            {
                                m_diskDataBase.Add(diskBaseEntry);

                            }
                            else
                            {
                                m_header.Add(diskBaseEntry);
                            }
                        }
                    }

                }
                // An exception on any line stops parsing and returns false, but entries added
                // before that line stay in the lists.
                isSucceeded = true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return isSucceeded;
        }

        private string FindDescriptorFile(FileInfo[] filesInfo)
        {
            // The smallest file is picked because the strict comparison keeps the earliest file on
            // a tie. An empty array throws here, before the try block, so the exception goes to
            // the caller.
            string descriptorFilePath = filesInfo[0].FullName;
            long Min = filesInfo[0].Length;
            try
            {

                foreach (FileInfo fileInfo in filesInfo)
                {
                    if (Min > fileInfo.Length)
                    {
                        Min = fileInfo.Length;
                        descriptorFilePath = fileInfo.FullName;
                    }
                }

            }
            catch (Exception ex)
            {

                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return descriptorFilePath;
        }

        /// <summary>
        /// Remove Update Sequence number. We would require this before validating the NTFS boot sector.
        /// As per the NTFS document the last byte of the each 512 byte sector is replaced by USN.
        /// we need to read the USN from the Update sequence array and replaced that by the original values mentioned 
        /// in the update sequence array.
        /// </summary>
        /// <param name="dataBuffer">Pass, the NTFS boot sector data in byte array.</param>
        private bool RemoveSequenceNumber(ref byte[] dataBuffer)
        {
            // Obtain the Update sequence Number, its contains at the 4 and 5 byte index.
            UInt16 updateSeqOffset = BitConverter.ToUInt16(dataBuffer, 0x04);

            // Restore the original values at the end of eacy sector , in exchange of update sequence number. The update sequence array
            // contains the original value of last 2 bytes of each sector.
            // updateSeqOffset + 2 : Represent the first byte of the original last 2 bytes of each sector.
            dataBuffer[0x1FE] = dataBuffer[updateSeqOffset + 0x02];
            dataBuffer[0x1FF] = dataBuffer[updateSeqOffset + 0x03];

            return true;
        }


        /// <summary>
        /// Validate whether the File system type is supported or not by using the volume boot record signature.
        /// For FAT16 and FAT32, we are checking for bytes at offset 510 for both without checing the Part type and sub type from the
        /// partition entry. Because some partition entires for FAT16 and FAT32 does not have correct entries
        /// </summary>
        /// <param name="p_byteDataBuffer">Boot sector buffer</param>
        /// <returns>Returns true if file system is supported, otherwise false.</returns>
        private bool ValidateFileSystemTypeFromSignature(byte[] p_byteDataBuffer)
        {
            bool isFileSystemSupported = false;
            // This only says that one of the four signatures matched. Which file system matched is
            // not reported.
            if (IsNTFSSignatureFound(p_byteDataBuffer) || IsexFATSignatureFound(p_byteDataBuffer) || IsFAT16SignatureFound(p_byteDataBuffer)
                 || IsFAT32SignatureFound(p_byteDataBuffer))
            {
                isFileSystemSupported = true;
            }
            return isFileSystemSupported;
        }
        /// <summary>
        /// Build a file item by specified file index.
        /// </summary>
        /// <param name="p_objFileID"></param>
        /// <returns></returns>
        private SysFile GetFile(FileID p_objFileID, string FilePath)
        {
            SysFile file = null;
            DataSet dsDataRunAttri = null;

            try
            {

                if (p_objFileID != null)
                {

                    DataSet dsFile = _DALInstance.getFileFromDataBase(p_objFileID, FilePath);

                    // Each row overwrites the same SysFile, so the last row wins. If the stop flag
                    // is already set or no rows come back, the result is null.
                    foreach (DataRow dr in dsFile.Tables[0].Rows)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        if (file == null)
                            file = new SysFile();
                        // Columns are read by position, so their order must match the query in the
                        // data layer. A DBNull in any cast column throws, and the catch then
                        // returns null rather than the partly filled file.
                        file.ActualSize = (long)dr[0];
                        file.Attributes = (int)dr[1];
                        file.Created = (DateTime)dr[2];
                        file.Deleted = (bool)dr[3];

                        file.FileID = new FileID();
                        file.FileID.FileNodeNumber = (long)dr[4];

                        file.FileID.ParentFolderID = new FolderID();
                        file.FileID.ParentFolderID.FolderNodeNumber = (long)dr[5];

                        file.FileID.ParentFolderID.PartitionID = new PartitionId();
                        file.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset = (long)dr[6];
                        file.FileID.ParentFolderID.PartitionID.ReaderId = (string)dr[7];

                        file.FolderPath = (string)dr[8];
                        file.IsDataResident = (bool)dr[9];
                        file.LastAccess = (DateTime)dr[10];
                        file.Modified = (DateTime)dr[11];
                        file.Name = (string)dr[12];
                        file.VMReaderStream = dr[13];
                        

                        // For non-resident data, the value taken from column 13 is replaced by the
                        // data runs looked up with the key in column 17.
                        if (!file.IsDataResident)
                        {
                            dsDataRunAttri = _DALInstance.getDataRunAttributesFromDataBase((string)dr[17]);
                            List<DataRunAttribute> lstAllDataRuns = getAllDataRunsAttributes(dsDataRunAttri);

                            file.VMReaderStream = lstAllDataRuns;
                        }

                        file.ShortName = (string)dr[14];
                        file.SizeOnDisk = (long)dr[15];
                        file.ReaderStream = dr[16];

                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
                file = null;
            }

            return file;
        }

        private List<DataRunAttribute> getAllDataRunsAttributes(DataSet dt_AllDataRunAttributes)
        {
            List<DataRunAttribute> lstDataRuns = new List<DataRunAttribute>();
            try
            {
                foreach (DataRow dr in dt_AllDataRunAttributes.Tables[0].Rows)
                {
                    // When stopped, the runs read so far are returned, not an empty list; after
                    // an exception, null, so no file is read from part of its runs.
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }
                    DataRunAttribute dataRun = new DataRunAttribute();
                    dataRun.Index = (long)dr[0];
                    dataRun.LogicalVCNOffsetInCluster = (long)dr[1];
                    dataRun.VCNOffset = (long)dr[2];
                    dataRun.LogicalClusterLength = (long)dr[3];
                    dataRun.ClusterLength = (long)dr[4];
                    dataRun.PreviousIndex = (long)dr[5];
                    dataRun.NextIndex = (long)dr[6];
                    // Unboxing to the enum needs the boxed column value to be of the enum's
                    // underlying type. Otherwise this line throws.
                    dataRun.OffsetRealtiveToPreviousOperation = (DataRunAttribute.Operation)dr[7];

                    lstDataRuns.Add(dataRun);
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
                lstDataRuns = null;
            }
            return lstDataRuns;
        }

        /// <summary>
        /// Closes the image files this reader opened.
        /// </summary>
        public void Dispose()
        {
            foreach (SysReader sysReader in m_SysReaderObject.Values)
                sysReader.Dispose();
            m_SysReaderObject.Clear();
        }
    }
}
