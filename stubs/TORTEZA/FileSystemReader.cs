// Stand-in for the host framework's TORTEZA.FileSystemReader (the contract of a file-system
// reader inside a storage plug-in), which is not available.
using System.Collections.Generic;
using TORTEZA.FileSystemItems;

namespace TORTEZA.FileSystemReader
{
    public delegate void DelFileFound(SysFile file);
    public delegate void DelFolderFound(SysFolder folder);
    public delegate void UpdatePercent(int percent);
    public delegate byte[] DelGetBuffer(long offset, int size);
    public delegate long DelGetActualOffset(long offset);

    public interface IFileSystemReader
    {
        event DelFileFound eFileFoundEvent;
        event DelFolderFound eFolderFoundEvent;
        event DelGetBuffer eGetBufferEvent;
        event UpdatePercent eUpdatePercent;
        event DelGetActualOffset eGetActualOffset;

        string ReaderID { get; set; }
        long PartitionOffset { get; set; }

        bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo);
        bool NormalScan(FSReaderScanParams p_objScanParams);
        bool FormattedScan(FSReaderScanParams p_objScanParams);
        void StopScan();
        object[] GetFolderObjects(FolderID p_objFolderID);
        PartitionInfo GetPartitionInfo(byte[] p_btBootSector, long p_lngRelativeOffset);
        List<SysFile> GetRootDirectoryFiles();
        SysFile[] ReadFileNodes(FileID[] p_objFileIDs);
        int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize);
        bool SaveFile(object p_objParam);
        bool Serialize(string p_filePath);
        bool DeSerialize(string p_filePath);
        void GetAllFiles();
    }
}
