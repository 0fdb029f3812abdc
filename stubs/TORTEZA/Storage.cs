// Stand-in for the host framework's TORTEZA.Storage (the recovery program's storage-plug-in
// contract), which is not available: what the host calls on a storage reader and hands to it.
using System.Collections.Generic;
using TORTEZA.FileSystemItems;

namespace TORTEZA.Storage
{
    public delegate void FileFound(SysFile file);
    public delegate void FolderFound(SysFolder folder);
    public delegate void UpdateProgress(int percent);
    public delegate void PartitionFound(PartitionInfo partition);

    public class FileSystemReaderParams
    {
        public string DriveFilePath;
        public string DriveFolderPath;
    }

    public class StorageParams
    {
        public FileSystemReaderParams FileSystemReaderParams = new FileSystemReaderParams();
    }

    public abstract class IStorageFactory
    {
        public abstract IStorageReader CreateInstance(StorageParams p_objStorageParams);
    }

    public interface IStorageReader
    {
        event FileFound eFileFound;
        event FolderFound eFolderFound;
        event UpdateProgress eUpdatePercent;
        event PartitionFound ePartitionFound;

        SysFile FileToPreview { get; set; }

        PartitionInfo[] GetPartitions();
        PartitionInfo[] GetPartitions(FSReaderScanParams p_objScanParams);
        bool Scan(FSReaderScanParams p_objScanParams);
        void StopScan();
        bool GetFolderFiles(FolderID p_objFolderID);
        bool GetFolderFiles(FolderID p_objFolderID, string FolderPath);
        List<SysFolder> GetSubFolders(FolderID p_objFolderID);
        SysFile[] GetFiles(FileID[] p_objFileIDs);
        SysFile[] GetFiles(List<KeyValuePair<FileID, string>> p_listFileIDsPath);
        int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize);
        int Read(FileID p_objFileID, out byte[] p_btBuffer, long p_lngOffset, int p_intSize, string FilePath);
        bool Serialize(string p_filePath);
        void GetAllFiles();
    }
}
