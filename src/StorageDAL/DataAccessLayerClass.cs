using System;
using System.Data;
using TORTEZA.FileSystemItems;

namespace StorageDAL
{
    // Placeholder: the database issue writes this class for real.
    public class DataAccessLayerClass
    {
        public bool m_isDataBaseExists;
        public static DataAccessLayerClass Instance() { throw new NotImplementedException(); }
        public void CreateDataBase(PartitionId partitionId, ScanType scanType) { throw new NotImplementedException(); }
        public void Insert(PartitionInfo partitionInfo, object transaction) { throw new NotImplementedException(); }
        public void Insert(SysFolder folder, object transaction) { throw new NotImplementedException(); }
        public void Insert(SysFile file, object transaction) { throw new NotImplementedException(); }
        public void Delete(SysFile file, object transaction) { throw new NotImplementedException(); }
        public void commitTransaction() { throw new NotImplementedException(); }
        public void InsertIntoFolderItem(long folderNodeNumber) { throw new NotImplementedException(); }
        public DataSet getAllFoldersFromDatabase() { throw new NotImplementedException(); }
        public DataSet getFileFromDataBase(FileID fileId) { throw new NotImplementedException(); }
        public DataSet getFileFromDataBase(FileID fileId, string filePath) { throw new NotImplementedException(); }
        public DataSet getFolderFilesFromDataBase(FolderID folderId) { throw new NotImplementedException(); }
        public DataSet getFolderFilesFromDataBase(FolderID folderId, string folderPath) { throw new NotImplementedException(); }
        public DataSet getDataRunAttributesFromDataBase(string key) { throw new NotImplementedException(); }
    }
}
