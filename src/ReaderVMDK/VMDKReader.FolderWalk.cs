/*
 * Walks a folder tree of VMDK disk files and gathers the partitions and file-system readers found
 * in them. Each of the two walks goes through the entries in m_VMDKFileinfoUnderFolder and picks a
 * way to read each entry by its create type: a sparse header with a boot-sector offset, one flat
 * file per extent, or data carving. Every result is added to a running partition list and reader
 * dictionary, and the readers are copied into the shared fileSystemReaders field. The walk then
 * clears the entry list and calls itself for each subfolder. Both walks share FolderPath,
 * FilePath, m_Extents, SysReaderInstance and m_SysReaderObject with the reader's other methods,
 * and each file goes through the same order: set FilePath, Open, register the reader, read 512
 * bytes, load m_Extents, then call a GetPartitionFrom method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;
using log4net;
using ReaderVMDK.CoreVMDK;
using PrinoVex.IO;

namespace ReaderVMDK
{
    public partial class VMDKReader : IStorageReader, IDisposable
    {
        /// <summary>
        /// Walks p_folderPath, then each of its subfolders, and returns every partition found, this
        /// folder's first. The readers found are left in fileSystemReaders and in
        /// _fileSystemReaders. The JIT never inlines this method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartitionInfo[] GetPartitionsFromSubFolderVMDK(string p_folderPath)
        {         
            // Subfolders are listed outside the try, so a missing or unreadable folder throws to
            // the caller instead of being logged.
            string[] listofInternalFolders = null;
            listofInternalFolders = Directory.GetDirectories(p_folderPath);
            DiskCreateType diskType = DiskCreateType.None;
            List<PartitionInfo> lstPartitions = new List<PartitionInfo>();
            // Gathers this folder's readers by key. TryAdd keeps the first reader added under a
            // key.
            var dict = new Dictionary<string, IFileSystemReader>();
            // Every nested call overwrites FolderPath and does not restore it, so after the walk
            // it holds the last folder visited.
            FolderPath = p_folderPath;
            try
            {
                // The detected type is only logged and shown in the unsupported-type message. The
                // switch below goes by each entry's own Type.
                diskType = DetectVMDKFileType(p_folderPath);
                LoggerInstance.Error("-------------------------------------");
                LoggerInstance.Error("DiskCreateType : " + diskType.ToString());
                // header starts as a new header and bootSector starts at 0. Only the sparse cases
                // replace them, so a flat extent takes the values left by the last sparse file
                // read in this call, or these defaults.
                HostedSparseExtentHeader header = new HostedSparseExtentHeader();
                byte[] hdByte = new byte[512];
                int offset = 0;
                long bootSector = 0L;

                DirectoryInfo dirobj = new DirectoryInfo(p_folderPath);
                FileInfo[] listobjfiles = dirobj.GetFiles("*.vmdk");
              
                // Each entry's key is used as the file path, and its value carries the create type
                // and the extent list.
                foreach (var VMDKFile in m_VMDKFileinfoUnderFolder)
                {
                    switch (VMDKFile.Value.Type)
                    {
                        // An undetected type changes only the local diskType. No file is opened,
                        // so the entry gives no partitions.
                        case DiskCreateType.None:
                            LoggerInstance.Error("Unable to detect  VMDK Type ");
                            diskType = (DiskCreateType)long.Parse(System.Configuration.ConfigurationManager.AppSettings["DiskCreateType"]);                      
                            break;
                        case DiskCreateType.MonolithicSparse:
                            try
                            {
                                if (_isStopScan)
                                {
                                    // This break leaves the whole case, so a stopped scan also
                                    // skips copying readers into fileSystemReaders.
                                    break;
                                }
                                // Cleared for each file so that no previous file's grain table
                                // start is carried into this read.
                                m_grainTableStartSector = null;
                                FilePath = VMDKFile.Key;
                                // A failed Open throws here. The catch of this case logs it, and
                                // the totals-so-far step below still runs.
                                if (!Open())
                                    throw new NotImplementedException(FilePath + " open error.");

                                // Only one reader is kept per path. A path already present keeps
                                // its first reader.
                                if (!m_SysReaderObject.ContainsKey(FilePath))
                                    m_SysReaderObject.Add(FilePath, SysReaderInstance);

                                // Read fills hdByte through its out parameter with the first 512
                                // bytes, which are parsed as a hosted sparse extent header from
                                // offset 0.
                                SysReaderInstance.Read(out hdByte, 0, 512);

                                header = ReaderVMDK.CoreVMDK.HostedSparseExtentHeader.Read(hdByte, offset);

                                bootSector = DetectBootSector(header);
                                // SetOffset returns the changed extent, which must be stored back.
                                // The boot sector then becomes the offset of the first extent,
                                // which is copied into m_Extents below.
                                VMDKFile.Value.Extents[0] = VMDKFile.Value.Extents[0].SetOffset(VMDKFile.Value.Extents[0], bootSector);
                                LoggerInstance.Error("Boot Sector at offset " + bootSector + " For File: " + FilePath);
                         
                                try
                                {
                                    // m_Extents is cleared and reloaded so that
                                    // GetPartitionFromMonolithicSparse sees only this file's
                                    // extents. It is cleared again after, even when the read
                                    // fails.
                                    m_Extents.Clear();
                                    m_Extents.AddRange(VMDKFile.Value.Extents);
                                    // Extent index 0 is passed with false. The second walk passes
                                    // true here.
                                    GetPartitionFromMonolithicSparse(header, out _partitionTable, out _fileSystemReaders, 0, false);
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    // A key already taken keeps the reader first registered
                                    // under it, and this file's other readers are still added.
                                    foreach (var item in _fileSystemReaders)
                                        dict.TryAdd(item.Key, item.Value);
                                }
                                catch (Exception ex)
                                {
                                    LoggerInstance.Error(ex.StackTrace);
                                    LoggerInstance.Error(ex);
                                }
                                m_Extents.Clear();
                            }
                            catch (Exception ex)
                            {
                                LoggerInstance.Error(ex.StackTrace);
                                LoggerInstance.Error(ex);
                            }

                            m_Extents.Clear();
                            // These fields are set to the totals so far after every file, not to
                            // this file's results alone.
                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                // fileSystemReaders is never reset by this method, so it keeps
                                // readers from earlier files, folders and calls. A key already
                                // present keeps its reader.
                                if (!fileSystemReaders.ContainsKey(item.Key))
                                    fileSystemReaders.Add(item.Key, item.Value);
                            }
                            break;
                        // The header is read from the entry's own file. m_Extents holds all of the
                        // entry's extents for GetPartitionFromTwoGbMaxExtentSparse, but only
                        // extent 0 gets the boot-sector offset.
                        case DiskCreateType.TwoGbMaxExtentSparse:
                            m_Extents.Clear();
                            m_Extents.AddRange(VMDKFile.Value.Extents);
                            for (int i = 0; i < VMDKFile.Value.Extents.Count; i++)
                            {
                                try
                                {
                                    // The loop stops at i == 1, so the header read and the
                                    // partition read run once per entry, whatever the number of
                                    // extents.
                                    if (i == 1)
                                    {
                                        break;
                                    }
                                    FilePath = VMDKFile.Key;
                                    if (!Open())
                                        throw new NotImplementedException(FilePath + " open error.");

                                    if (!m_SysReaderObject.ContainsKey(FilePath))
                                        m_SysReaderObject.Add(FilePath, SysReaderInstance);

                                    SysReaderInstance.Read(out hdByte, 0, 512);

                                    header = ReaderVMDK.CoreVMDK.HostedSparseExtentHeader.Read(hdByte, offset);
                                    if (i == 0)
                                    {
                                        bootSector = DetectBootSector(header);
                                        // This writes into m_Extents at the same index, loaded
                                        // from this file's extents above.
                                        m_Extents[i] = VMDKFile.Value.Extents[i].SetOffset(VMDKFile.Value.Extents[i], bootSector);
                                        LoggerInstance.Error("Boot Sector at offset " + bootSector + " For File: " + FilePath);
                                    }
                                    m_grainTableStartSector = null;
                                    GetPartitionFromTwoGbMaxExtentSparse(out _partitionTable, out _fileSystemReaders, header);
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    foreach (var item in _fileSystemReaders)
                                        dict.TryAdd(item.Key, item.Value);
                                }
                                catch (Exception ex)
                                {
                                    // This catch sits inside the loop, so a failure is logged and
                                    // the totals step below still runs.
                                    LoggerInstance.Error(ex.StackTrace);
                                    LoggerInstance.Error(ex);
                                }
                            }
                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                if (!fileSystemReaders.ContainsKey(item.Key))
                                    fileSystemReaders.Add(item.Key, item.Value);
                            }
                            m_Extents.Clear();
                            break;
                        // Each extent names its own data file, found under FolderPath. No header
                        // is parsed in this case: header and bootSector keep what earlier steps of
                        // this call left.
                        case DiskCreateType.MonolithicFlat:
                        case DiskCreateType.Vmfs:

                            m_Extents.Clear();
                            m_Extents.AddRange(VMDKFile.Value.Extents);
                            for (int i = 0; i < m_Extents.Count; i++)
                            {
                                if (_isStopScan)
                                {
                                    break;
                                }
                                m_grainTableStartSector = null;
                                FilePath = string.Concat(FolderPath, Path.DirectorySeparatorChar, m_Extents[i].FileName);
                                // An Open failure here is not caught inside this case. It reaches
                                // the method's outer catch, which skips the remaining entries and
                                // the subfolders.
                                if (!Open())
                                    throw new NotImplementedException(FilePath + " open error.");

                                if (!m_SysReaderObject.ContainsKey(FilePath))
                                    m_SysReaderObject.Add(FilePath, SysReaderInstance);

                                SysReaderInstance.Read(out hdByte, 0, 512);
                                // Every extent gets the same bootSector offset. For a folder
                                // holding only flat entries, that offset is 0.
                                m_Extents[i] = m_Extents[i].SetOffset(m_Extents[i], bootSector);
                                LoggerInstance.Error("Boot Sector at offset " + bootSector + " For File: " + FilePath);
                                // The index i tells GetPartitionFromMonolithicFlat which extent in
                                // m_Extents to read.
                                GetPartitionFromMonolithicFlat(header, out _partitionTable, out _fileSystemReaders, i, false);
                                // A disk without partitions gives no table and no readers.
                                if (_partitionTable != null)
                                {
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    foreach (var item in _fileSystemReaders)
                                        dict.TryAdd(item.Key, item.Value);
                                }

                            }
                            m_Extents.Clear();

                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                if (!fileSystemReaders.ContainsKey(item.Key))
                                    fileSystemReaders.Add(item.Key, item.Value);
                            }
                            break;
                        default:
                            // Unsupported types are logged and skipped. Their readers and
                            // partitions are not touched.
                            LoggerInstance.Error(" VMDK Type " + diskType.ToString() + " is Not Supported ");
                            break;
                    }
                }
                // Cleared before the recursion so that the nested calls, which walk this same
                // field, start without this folder's entries.
                m_VMDKFileinfoUnderFolder.Clear();
                // Subfolder partitions are appended after this folder's. Their readers reach the
                // caller through fileSystemReaders, which the nested calls also fill.
                foreach (var listofInternalFolder in listofInternalFolders)
                    lstPartitions.AddRange(GetPartitionsFromSubFolderVMDK(listofInternalFolder));
                
                // The offset lists are emptied and dropped after each folder, nested ones
                // included, so nothing carries over to the next folder.
                _partitionOffsets?.Clear();
                _partitionExtendedOffsets?.Clear();

                _partitionOffsets = null;
                _partitionExtendedOffsets = null;
                
            }
            catch (Exception ex)
            {
                // Any failure outside the per-file catches ends this folder's walk. Partitions
                // gathered so far are still returned, but the subfolders are skipped if the
                // failure came before the recursion.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex);
                m_VMDKFileinfoUnderFolder.Clear();
            }
            // _fileSystemReaders ends as the shared dictionary, holding every reader gathered in
            // this call and earlier ones.
            _fileSystemReaders = fileSystemReaders;
            return lstPartitions.ToArray();
        }
       
        /// <summary>
        /// Ignores the scan parameters and walks from FolderPath, which must already hold the
        /// folder to scan.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartitionInfo[] GetPartitions(FSReaderScanParams p_objScanParams)
        {            
            return GetPartitionsFromSubFolderVMDKAdvance(FolderPath);
        }

        /// <summary>
        /// Follows the same walk as GetPartitionsFromSubFolderVMDK, with three additions: a config
        /// override of the create type, data carving for undetected or unsupported types, and an
        /// optional search for deleted partitions. It calls itself for each subfolder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PartitionInfo[] GetPartitionsFromSubFolderVMDKAdvance(string p_folderPath)
        {
            string[] listofInternalFolders = null;
            listofInternalFolders = Directory.GetDirectories(p_folderPath);
            DiskCreateType diskType = DiskCreateType.None;
            List<PartitionInfo> lstPartitions = new List<PartitionInfo>();
            var dict = new Dictionary<string, IFileSystemReader>();
            FolderPath = p_folderPath;


            try
            {
                diskType = DetectVMDKFileType(p_folderPath);
                LoggerInstance.Error("-------------------------------------");
                LoggerInstance.Error("DiskCreateType : " + diskType.ToString());
                HostedSparseExtentHeader header = new HostedSparseExtentHeader();
                byte[] hdByte = new byte[512];
                int offset = 0;
                long bootSector = 0L;

                DirectoryInfo dirobj = new DirectoryInfo(p_folderPath);
                FileInfo[] listobjfiles = dirobj.GetFiles("*.vmdk");

                // A missing SetDiskCreateType setting makes bool.Parse throw. The outer catch logs
                // it and the folder returns no partitions. DiskCreateType must hold the enum's
                // number, since it is read with long.Parse.
                if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["SetDiskCreateType"]))
                {
                    var CurrentDiskType = diskType;
                    diskType = (DiskCreateType)long.Parse(System.Configuration.ConfigurationManager.AppSettings["DiskCreateType"]);
                    LoggerInstance.Error("SetDiskCreateType from '" + CurrentDiskType.ToString() + "' To " + diskType.ToString());
                }

                foreach (var VMDKFile in m_VMDKFileinfoUnderFolder)
                {
                    DiskCreateType previousDiskType = DiskCreateType.None;
                    // The setting is read again for every file. previousDiskType only keeps the
                    // previous value for the log; the forced type becomes the file's own.
                    if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["SetDiskCreateType"]))
                    {
                        previousDiskType = diskType;
                        diskType = (DiskCreateType)long.Parse(System.Configuration.ConfigurationManager.AppSettings["DiskCreateType"]);
                        LoggerInstance.Error("SetDiskCreateType from '" + previousDiskType.ToString() + "' To " + diskType.ToString());
                        // Writing the forced type onto the entry means the switch, and any later
                        // reader of this entry, sees it.
                        VMDKFile.Value.Type = diskType;
                    }
                    // The switch goes by each file's own Type.
                    switch (VMDKFile.Value.Type)
                    {
                        case DiskCreateType.None:

                            // This check always holds when the case is entered. The type found
                            // from the damaged descriptor is stored on the entry, but this pass
                            // still carves the file as below.
                            if (VMDKFile.Value.Type == DiskCreateType.None)
                            {
                                LoggerInstance.Error("Unable to detect Descripto File i.e Descripto file corruption");
                                VMDKFile.Value.Type = DetectVMDKFileTypeForCorruptedDescriptorFile(FolderPath);
                            }
                            LoggerInstance.Error("Unable to detect  VMDK Type ");
                            try
                            {
                                if (_isStopScan)
                                {
                                    // This break leaves the case, so a stopped scan skips the
                                    // reader copy below.
                                    break;
                                }
                                m_grainTableStartSector = null;
                                FilePath = VMDKFile.Key;
                                if (!Open())
                                    throw new NotImplementedException(FilePath + " open error.");

                                if (!m_SysReaderObject.ContainsKey(FilePath))
                                    m_SysReaderObject.Add(FilePath, SysReaderInstance);
                                try
                                {
                                    // Carving gets only the open reader and index 0, not a parsed
                                    // header.
                                    GetPartitionFromDataCaving(SysReaderInstance, out _partitionTable, out _fileSystemReaders, 0);
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    // Union keeps the pairs found in either dictionary, new ones
                                    // first. If the same key maps to two different readers,
                                    // ToDictionary throws and the catch logs it. The partitions
                                    // inserted above stay, but this file's readers are not added.
                                    dict = _fileSystemReaders.Union(dict).ToDictionary(k => k.Key, v => v.Value);
                                }
                                catch (Exception ex)
                                {
                                    LoggerInstance.Error(ex.StackTrace);
                                    LoggerInstance.Error(ex);
                                }
                            }
                            catch (Exception ex)
                            {
                                LoggerInstance.Error(ex.StackTrace);
                                LoggerInstance.Error(ex);
                            }
                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                if (!fileSystemReaders.ContainsKey(item.Key))
                                    fileSystemReaders.Add(item.Key, item.Value);
                            }
                            break;
                        case DiskCreateType.MonolithicSparse:
                             try
                            {
                                if (_isStopScan)
                                {
                                    break;
                                }
                                m_grainTableStartSector = null;
                                FilePath = VMDKFile.Key;
                                if (!Open())
                                   throw new NotImplementedException(FilePath + " open error.");

                                if (!m_SysReaderObject.ContainsKey(FilePath))
                                    m_SysReaderObject.Add(FilePath, SysReaderInstance);

                                SysReaderInstance.Read(out hdByte, 0, 512);

                                header = ReaderVMDK.CoreVMDK.HostedSparseExtentHeader.Read(hdByte, offset);

                                bootSector = DetectBootSector(header);
                                VMDKFile.Value.Extents[0]=VMDKFile.Value.Extents[0].SetOffset(VMDKFile.Value.Extents[0], bootSector);
                                LoggerInstance.Error("Boot Sector at offset " + bootSector + " For File: " + FilePath);


                                try
                                {
                                    m_Extents.Clear();
                                    m_Extents.AddRange(VMDKFile.Value.Extents);
                                    // Same steps as in the first walk, except that true is passed
                                    // as the last argument.
                                    GetPartitionFromMonolithicSparse(header, out _partitionTable, out _fileSystemReaders, 0,true);
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    foreach (var item in _fileSystemReaders)
                                        dict.TryAdd(item.Key, item.Value);
                                }
                                catch (Exception ex)
                                {
                                    LoggerInstance.Error(ex.StackTrace);
                                    LoggerInstance.Error(ex);
                                }
                             }
                             catch (Exception ex)
                             {
                                 LoggerInstance.Error(ex.StackTrace);
                                 LoggerInstance.Error(ex);
                             }
                             m_Extents.Clear();
                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                if (!fileSystemReaders.ContainsKey(item.Key))
                                    fileSystemReaders.Add(item.Key, item.Value);
                            }
                            break;
                        case DiskCreateType.TwoGbMaxExtentSparse:
                            m_Extents.Clear();
                            m_Extents.AddRange(VMDKFile.Value.Extents);
                            for (int i = 0; i < VMDKFile.Value.Extents.Count; i++)
                            {
                                try
                                {
                                    // Only extent 0 is handled, as in the first walk.
                                    if (i == 1)
                                    {
                                        break;
                                    }
                                    FilePath = VMDKFile.Key;
                                    if (!Open())
                                        throw new NotImplementedException(FilePath + " open error.");

                                    if (!m_SysReaderObject.ContainsKey(FilePath))
                                        m_SysReaderObject.Add(FilePath, SysReaderInstance);

                                    SysReaderInstance.Read(out hdByte, 0, 512);

                                    header = ReaderVMDK.CoreVMDK.HostedSparseExtentHeader.Read(hdByte, offset);
                                    if (i==0)
                                    {
                                        bootSector = DetectBootSector(header);
                                        m_Extents[i] = VMDKFile.Value.Extents[i].SetOffset(VMDKFile.Value.Extents[i], bootSector);
                                        LoggerInstance.Error("Boot Sector at offset " + bootSector + " For File: " + FilePath);
                                    }
                                    m_grainTableStartSector = null;
                                    GetPartitionFromTwoGbMaxExtentSparse(out _partitionTable, out _fileSystemReaders, header);
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    foreach (var item in _fileSystemReaders)
                                        dict.TryAdd(item.Key, item.Value);
                                }
                                catch (Exception ex)
                                {
                                    LoggerInstance.Error(ex.StackTrace);
                                    LoggerInstance.Error(ex);
                                }
                            }
                            m_Extents.Clear();
                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                if (!fileSystemReaders.ContainsKey(item.Key))

                                    fileSystemReaders.Add(item.Key, item.Value);
                            }
                            break;
                        case DiskCreateType.MonolithicFlat:
                        case DiskCreateType.Vmfs:

                            m_Extents.Clear();
                            m_Extents.AddRange(VMDKFile.Value.Extents);
                            for (int i = 0; i < m_Extents.Count; i++)
                            {
                                if (_isStopScan)
                                {
                                    break;
                                }
                                m_grainTableStartSector = null;
                                FilePath = string.Concat(FolderPath, Path.DirectorySeparatorChar, m_Extents[i].FileName);
                                // As in the first walk, an Open failure goes to the outer catch.
                                // That catch does not clear m_VMDKFileinfoUnderFolder.
                                if (!Open())
                                    throw new NotImplementedException(FilePath + " open error.");

                                if (!m_SysReaderObject.ContainsKey(FilePath))
                                    m_SysReaderObject.Add(FilePath, SysReaderInstance);

                                SysReaderInstance.Read(out hdByte, 0, 512);
                                m_Extents[i] = m_Extents[i].SetOffset(m_Extents[i], bootSector);
                              
                                LoggerInstance.Error("Boot Sector at offset " + bootSector + " For File: " + FilePath);
                                GetPartitionFromMonolithicFlat(header, out _partitionTable, out _fileSystemReaders, i, true);
                                if (_partitionTable != null)
                                {
                                    lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                    foreach (var item in _fileSystemReaders)
                                        dict.TryAdd(item.Key, item.Value);
                                }

                            }
                            m_Extents.Clear();

                            _partitionTable = lstPartitions.ToArray();
                            _fileSystemReaders = dict;
                            foreach (var item in dict)
                            {
                                if (!fileSystemReaders.ContainsKey(item.Key))
                                    fileSystemReaders.Add(item.Key, item.Value); 
                            }
                            break;
                        default:
                            // Unsupported types fall back to every *.vmdk file in the folder
                            // rather than to the entry's extents. This runs again for each
                            // unsupported entry.
                            LoggerInstance.Error(" VMDK Type " + VMDKFile.Value.Type.ToString() + "is Not Supported ");
                            LoggerInstance.Error("Unable to detect  VMDK Type ");
                            {

                                m_Extents.Clear();
                                // m_Extents holds this entry's extents while the folder's files
                                // are opened one by one.
                                m_Extents.AddRange(VMDKFile.Value.Extents);
                                for (int i = 0; i < listobjfiles.Length; i++)
                                {
                                    try
                                    {

                                        if (_isStopScan)
                                        {
                                            break;
                                        }
                                        m_grainTableStartSector = null;
                                        FilePath = string.Concat(FolderPath, Path.DirectorySeparatorChar, listobjfiles[i].Name);
                                        // Here an Open failure is caught for each file, so the
                                        // loop goes on to the next file.
                                        if (!Open())
                                            throw new NotImplementedException(FilePath + " open error.");

                                        if (!m_SysReaderObject.ContainsKey(FilePath))
                                            m_SysReaderObject.Add(FilePath, SysReaderInstance);
                                        // If the SearchForDeletedPartition setting is missing,
                                        // bool.Parse throws for the first file only, so that file
                                        // is not carved. Later files never read the setting,
                                        // because the i == 0 test fails first.
                                        try
                                        {
                                            // The search reads the disk's first extent whatever the file, so
                                            // it runs once for the disk.
                                            if (i == 0 && bool.Parse(System.Configuration.ConfigurationManager.AppSettings["SearchForDeletedPartition"]))
                                            {
                                                // Partitions and readers found are added straight
                                                // into the running list and dict through ref.
                                                ScanforDeletedPartition(ref lstPartitions, ref dict);
                                            }

                                            // lstPartitions also counts earlier entries and files
                                            // of this folder. Once any of them gives a partition,
                                            // no later file here is carved.
                                            if (lstPartitions.Count == 0)
                                            {
                                                // The index passed is the file's position in
                                                // listobjfiles.
                                                GetPartitionFromDataCaving(SysReaderInstance, out _partitionTable, out _fileSystemReaders, i);
                                                lstPartitions.InsertRange(lstPartitions.Count, _partitionTable);
                                                // Uses the same Union rule as above: two readers
                                                // under one key throw, and that file's readers are
                                                // not added.
                                                dict = _fileSystemReaders.Union(dict).ToDictionary(k => k.Key, v => v.Value);
                                            }
                                           
                                        }
                                        catch (Exception ex)
                                        {
                                            LoggerInstance.Error(ex.StackTrace);
                                            LoggerInstance.Error(ex);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LoggerInstance.Error(ex.StackTrace);
                                        LoggerInstance.Error(ex);
                                    }
                                }
                                m_Extents.Clear();

                                _partitionTable = lstPartitions.ToArray();
                                _fileSystemReaders = dict;
                               foreach (var item in dict)
                                {
                                    if (!fileSystemReaders.ContainsKey(item.Key))
                                        fileSystemReaders.Add(item.Key, item.Value); 
                                }
                            }
                            break;
                    }


               
                }
                // Cleared before the recursion, as in the first walk.
                m_VMDKFileinfoUnderFolder.Clear();
                foreach (var listofInternalFolder in listofInternalFolders)
                    lstPartitions.AddRange(GetPartitionsFromSubFolderVMDKAdvance(listofInternalFolder));

                _partitionOffsets?.Clear();
                _partitionExtendedOffsets?.Clear();

                _partitionOffsets = null;
                _partitionExtendedOffsets = null;
            }
            catch (Exception ex)
            {
                // Unlike the first walk, this catch leaves m_VMDKFileinfoUnderFolder filled.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex);
            }
            // Ends with _fileSystemReaders pointing at the shared dictionary, as in the first
            // walk.
            _fileSystemReaders = fileSystemReaders;
            return lstPartitions.ToArray();
        }
    }
}
