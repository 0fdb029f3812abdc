using System;
using System.Collections.Generic;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    // Placeholder: a later issue writes this reader for real.
    internal class exFATReader : IFileSystemReader
    {
        public event DelFileFound eFileFoundEvent;
        public event DelFolderFound eFolderFoundEvent;
        public event DelGetBuffer eGetBufferEvent;
        public event UpdatePercent eUpdatePercent;
        public event DelGetActualOffset eGetActualOffset;

        public exFATReader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance) { CurrentPartitionInfo = partitionInfo; CurrentSysStorageReaderInstance = sysStorageReaderInstance; }

        public PartitionInfo CurrentPartitionInfo { get; }
        public ISysReader CurrentSysStorageReaderInstance { get; }
        public string ReaderID { get => CurrentPartitionInfo.PartitionID.ReaderId; set => CurrentPartitionInfo.PartitionID.ReaderId = value; }
        public long PartitionOffset { get; set; }
        public bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo) { throw new NotImplementedException(); }
        public bool NormalScan(FSReaderScanParams p_objScanParams) { throw new NotImplementedException(); }
        public bool FormattedScan(FSReaderScanParams p_objScanParams) { throw new NotImplementedException(); }
        public void StopScan() { throw new NotImplementedException(); }
        public object[] GetFolderObjects(FolderID p_objFolderID) { throw new NotImplementedException(); }
        public PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset) { throw new NotImplementedException(); }
        public List<SysFile> GetRootDirectoryFiles() { throw new NotImplementedException(); }
        public SysFile[] ReadFileNodes(FileID[] p_objFileIDs) { throw new NotImplementedException(); }
        public int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize) { throw new NotImplementedException(); }
        public bool SaveFile(object p_objParam) { throw new NotImplementedException(); }
        public bool Serialize(string p_filePath) { throw new NotImplementedException(); }
        public bool DeSerialize(string p_filePath) { throw new NotImplementedException(); }
        public void GetAllFiles() { throw new NotImplementedException(); }
        public bool ObtainStrayFileOffset(out List<long> offsets) { throw new NotImplementedException(); }
        public bool CloneReader(out IStorageReader storageReader, out PartitionInfo partitionInfo, out ISysReader sysReader) { throw new NotImplementedException(); }
    }
}
