using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;
using Microsoft.Data.Sqlite;
using PrinoVex.Storage;
using TORTEZA.FileSystemItems;

namespace StorageDAL
{
    /// <summary>
    /// Stores the partitions, folders, files and data runs found by a scan in SQLite: one database
    /// file per partition (ReaderId) and scan type in ConfigurationSettings.DataBaseFolderPath.
    /// Rows that arrive before any CreateDataBase go to "Default.db" in that folder. Writes go into
    /// one open transaction that commitTransaction commits. The get... queries return DataSets whose
    /// first table has the column order and CLR types the callers cast by position.
    /// </summary>
    public class DataAccessLayerClass
    {
        /// <summary>
        /// Marker of InsertIntoFolderItem that ends the list of folders holding items, written at
        /// the end of a scan: a database holding it already holds a scan.
        /// </summary>
        private const long EndOfFolderItems = -100;

        private const string CreateTables =
            "CREATE TABLE IF NOT EXISTS Partitions (ReaderId TEXT PRIMARY KEY, PartitionIdOrOffset INTEGER, FileSystemType INTEGER, PartitionLabel TEXT, PartitionLetter TEXT, Offset INTEGER, TotalSpace INTEGER, BytesPerCluster INTEGER);" +
            "CREATE TABLE IF NOT EXISTS Folders (Attributes INTEGER, Created TEXT, Deleted INTEGER, FolderNodeNumber INTEGER, ParentFolderID INTEGER, PartitionIdOrOffset INTEGER, ReaderId TEXT, FolderPath TEXT, LastAccess TEXT, Modified TEXT, Name TEXT, ShortName TEXT, ContainItems INTEGER, PRIMARY KEY (ReaderId, FolderNodeNumber));" +
            "CREATE TABLE IF NOT EXISTS Files (ActualSize INTEGER, Attributes INTEGER, Created TEXT, Deleted INTEGER, FileNodeNumber INTEGER, FolderNodeNumber INTEGER, PartitionIdOrOffset INTEGER, ReaderId TEXT, FolderPath TEXT, IsDataResident INTEGER, LastAccess TEXT, Modified TEXT, Name TEXT, VMReaderStream INTEGER, ShortName TEXT, SizeOnDisk INTEGER, ReaderStream INTEGER, DataRunKey TEXT, PRIMARY KEY (ReaderId, FileNodeNumber));" +
            "CREATE TABLE IF NOT EXISTS DataRuns (DataRunKey TEXT, Position INTEGER, RunIndex INTEGER, LogicalVCNOffsetInCluster INTEGER, VCNOffset INTEGER, LogicalClusterLength INTEGER, ClusterLength INTEGER, PreviousIndex INTEGER, NextIndex INTEGER, Operation INTEGER, PRIMARY KEY (DataRunKey, Position));" +
            "CREATE TABLE IF NOT EXISTS FolderItems (FolderNodeNumber INTEGER PRIMARY KEY);";

        private const string SelectFiles = "SELECT ActualSize, Attributes, Created, Deleted, FileNodeNumber, FolderNodeNumber, PartitionIdOrOffset, ReaderId, FolderPath, IsDataResident, LastAccess, Modified, Name, VMReaderStream, ShortName, SizeOnDisk, ReaderStream, DataRunKey FROM Files ";

        private static readonly Type[] FileColumnTypes = { typeof(long), typeof(int), typeof(DateTime), typeof(bool), typeof(long), typeof(long), typeof(long), typeof(string), typeof(string), typeof(bool), typeof(DateTime), typeof(DateTime), typeof(string), typeof(long), typeof(string), typeof(long), typeof(long), typeof(string) };
        private static readonly Type[] FolderColumnTypes = { typeof(int), typeof(DateTime), typeof(bool), typeof(long), typeof(long), typeof(long), typeof(string), typeof(string), typeof(DateTime), typeof(DateTime), typeof(string), typeof(string), typeof(bool) };
        private static readonly Type[] DataRunColumnTypes = { typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(long), typeof(int) };

        private static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(DataAccessLayerClass));
        private static readonly DataAccessLayerClass _instance = new DataAccessLayerClass();

        /// <summary>
        /// True when the database opened by the last CreateDataBase already held a scan.
        /// </summary>
        public bool m_isDataBaseExists;

        private readonly object _lock = new object();
        private SqliteConnection _connection;
        private SqliteTransaction _transaction;

        /// <summary>
        /// The one shared instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataAccessLayerClass Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Opens, or creates, the database of this partition and scan type; the one open before is
        /// committed and closed. Sets m_isDataBaseExists when the file already held a scan.
        /// </summary>
        /// <param name="partitionId">Partition whose ReaderId names the database.</param>
        /// <param name="scanType">Scan type that names the database.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateDataBase(PartitionId partitionId, ScanType scanType)
        {
            lock (_lock)
            {
                Open(partitionId.ReaderId + "_" + scanType + ".db");
                using (SqliteCommand command = NewCommand("SELECT COUNT(*) FROM FolderItems WHERE FolderNodeNumber = @p0", EndOfFolderItems))
                    m_isDataBaseExists = (long)command.ExecuteScalar() > 0;
            }
        }

        /// <summary>
        /// Stores a partition.
        /// </summary>
        /// <param name="partitionInfo">Partition to store.</param>
        /// <param name="transaction">Not used: the open transaction takes every write.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert(PartitionInfo partitionInfo, object transaction)
        {
            Execute("INSERT OR REPLACE INTO Partitions VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                partitionInfo.PartitionID.ReaderId, partitionInfo.PartitionID.PartitionIdOrOffset, (int)partitionInfo.FileSystemType,
                partitionInfo.PartitionLabel, partitionInfo.PartitionLetter, partitionInfo.Offset, partitionInfo.TotalSpace, partitionInfo.BytesPerCluster);
        }

        /// <summary>
        /// Stores a folder; a folder of the same reader and node number is replaced.
        /// </summary>
        /// <param name="folder">Folder to store.</param>
        /// <param name="transaction">Not used: the open transaction takes every write.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert(SysFolder folder, object transaction)
        {
            Execute("INSERT OR REPLACE INTO Folders VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)",
                folder.Attributes, folder.Created, folder.Deleted, folder.FolderID.FolderNodeNumber, folder.ParentFolderID,
                folder.FolderID.PartitionID.PartitionIdOrOffset, folder.FolderID.PartitionID.ReaderId, folder.FolderPath ?? "",
                folder.LastAccess, folder.Modified, folder.Name ?? "", folder.ShortName ?? "", folder.ContainItems);
        }

        /// <summary>
        /// Stores a file, with its data runs when VMReaderStream holds them; a file of the same
        /// reader and node number is replaced. VMReaderStream and ReaderStream are kept when they
        /// are offsets (long), as for resident data.
        /// </summary>
        /// <param name="file">File to store.</param>
        /// <param name="transaction">Not used: the open transaction takes every write.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert(SysFile file, object transaction)
        {
            PartitionId partitionId = file.FileID.ParentFolderID.PartitionID;
            string key = DataRunKey(file);
            Execute("INSERT OR REPLACE INTO Files VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17)",
                file.ActualSize, file.Attributes, file.Created, file.Deleted, file.FileID.FileNodeNumber,
                file.FileID.ParentFolderID.FolderNodeNumber, partitionId.PartitionIdOrOffset, partitionId.ReaderId, file.FolderPath ?? "",
                file.IsDataResident, file.LastAccess, file.Modified, file.Name ?? "", file.VMReaderStream as long?, file.ShortName ?? "",
                file.SizeOnDisk, file.ReaderStream as long?, key);
            Execute("DELETE FROM DataRuns WHERE DataRunKey = @p0", key);
            List<DataRunAttribute> dataRuns = file.VMReaderStream as List<DataRunAttribute>;
            for (int position = 0; dataRuns != null && position < dataRuns.Count; position++)
            {
                DataRunAttribute run = dataRuns[position];
                Execute("INSERT INTO DataRuns VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                    key, position, run.Index, run.LogicalVCNOffsetInCluster, run.VCNOffset, run.LogicalClusterLength,
                    run.ClusterLength, run.PreviousIndex, run.NextIndex, (int)run.OffsetRealtiveToPreviousOperation);
            }
        }

        /// <summary>
        /// Removes a file and its data runs.
        /// </summary>
        /// <param name="file">File to remove.</param>
        /// <param name="transaction">Not used: the open transaction takes every write.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Delete(SysFile file, object transaction)
        {
            Execute("DELETE FROM Files WHERE ReaderId = @p0 AND FileNodeNumber = @p1",
                file.FileID.ParentFolderID.PartitionID.ReaderId, file.FileID.FileNodeNumber);
            Execute("DELETE FROM DataRuns WHERE DataRunKey = @p0", DataRunKey(file));
        }

        /// <summary>
        /// Commits what was written and begins the next transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void commitTransaction()
        {
            lock (_lock)
            {
                try
                {
                    EnsureOpen();
                    _transaction.Commit();
                    _transaction = _connection.BeginTransaction();
                }
                catch (Exception ex)
                {
                    LoggerInstance.Error(ex);
                }
            }
        }

        /// <summary>
        /// Marks a folder (node number) as holding items. -100 ends the list: it marks the scan
        /// complete and commits.
        /// </summary>
        /// <param name="folderNodeNumber">Node number of the folder, or -100.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InsertIntoFolderItem(long folderNodeNumber)
        {
            Execute("INSERT OR IGNORE INTO FolderItems VALUES (@p0)", folderNodeNumber);
            if (folderNodeNumber == EndOfFolderItems)
                commitTransaction();
        }

        /// <summary>
        /// Every folder, in the order stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataSet getAllFoldersFromDatabase()
        {
            return Query("SELECT Attributes, Created, Deleted, FolderNodeNumber, ParentFolderID, PartitionIdOrOffset, ReaderId, FolderPath, LastAccess, Modified, Name, ShortName, " +
                "ContainItems OR FolderNodeNumber IN (SELECT FolderNodeNumber FROM FolderItems) AS ContainItems FROM Folders ORDER BY rowid", FolderColumnTypes);
        }

        /// <summary>
        /// The file with this id (reader and node number).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataSet getFileFromDataBase(FileID fileId)
        {
            return Query(SelectFiles + "WHERE ReaderId = @p0 AND FileNodeNumber = @p1", FileColumnTypes,
                fileId.ParentFolderID.PartitionID.ReaderId, fileId.FileNodeNumber);
        }

        /// <summary>
        /// The file with this id; the path is not needed to find it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataSet getFileFromDataBase(FileID fileId, string filePath)
        {
            return getFileFromDataBase(fileId);
        }

        /// <summary>
        /// The files whose parent is this folder (reader and node number), in the order stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataSet getFolderFilesFromDataBase(FolderID folderId)
        {
            return Query(SelectFiles + "WHERE ReaderId = @p0 AND FolderNodeNumber = @p1 ORDER BY rowid", FileColumnTypes,
                folderId.PartitionID.ReaderId, folderId.FolderNodeNumber);
        }

        /// <summary>
        /// The files whose parent is this folder; the path is not needed to find them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataSet getFolderFilesFromDataBase(FolderID folderId, string folderPath)
        {
            return getFolderFilesFromDataBase(folderId);
        }

        /// <summary>
        /// The data runs stored under this key (column 17 of a file row), in file order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataSet getDataRunAttributesFromDataBase(string key)
        {
            return Query("SELECT RunIndex, LogicalVCNOffsetInCluster, VCNOffset, LogicalClusterLength, ClusterLength, PreviousIndex, NextIndex, Operation FROM DataRuns " +
                "WHERE DataRunKey = @p0 ORDER BY Position", DataRunColumnTypes, key);
        }

        /// <summary>
        /// Key of a file's data runs: its reader and node number.
        /// </summary>
        private static string DataRunKey(SysFile file)
        {
            return file.FileID.ParentFolderID.PartitionID.ReaderId + "/" + file.FileID.FileNodeNumber;
        }

        /// <summary>
        /// Commits and closes the open database, then opens this one and begins a transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Open(string fileName)
        {
            if (_connection != null)
            {
                _transaction.Commit();
                _connection.Dispose();
                _connection = null;
            }
            if (ConfigurationSettings.DataBaseFolderPath == null)
                ConfigurationSettings.InitializeSettings();
            Directory.CreateDirectory(ConfigurationSettings.DataBaseFolderPath);
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = Path.Combine(ConfigurationSettings.DataBaseFolderPath, fileName);
            builder.Pooling = false;
            SqliteConnection connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = CreateTables;
                command.ExecuteNonQuery();
            }
            _connection = connection;
            _transaction = _connection.BeginTransaction();
        }

        /// <summary>
        /// Opens the default database when no database is open yet.
        /// </summary>
        private void EnsureOpen()
        {
            if (_connection == null)
                Open("Default.db");
        }

        /// <summary>
        /// A command in the open transaction, its values bound as @p0, @p1 ...
        /// </summary>
        private SqliteCommand NewCommand(string sql, params object[] values)
        {
            EnsureOpen();
            SqliteCommand command = _connection.CreateCommand();
            command.Transaction = _transaction;
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// Runs a write; a failure is logged so that the scan goes on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Execute(string sql, params object[] values)
        {
            lock (_lock)
            {
                try
                {
                    using (SqliteCommand command = NewCommand(sql, values))
                        command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LoggerInstance.Error(ex);
                }
            }
        }

        /// <summary>
        /// Runs a query into a DataSet whose first table has the given column types.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private DataSet Query(string sql, Type[] columnTypes, params object[] values)
        {
            lock (_lock)
            {
                DataTable table = new DataTable();
                using (SqliteCommand command = NewCommand(sql, values))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < columnTypes.Length; i++)
                        table.Columns.Add(reader.GetName(i), columnTypes[i]);
                    while (reader.Read())
                    {
                        object[] row = new object[columnTypes.Length];
                        for (int i = 0; i < columnTypes.Length; i++)
                            row[i] = ReadValue(reader, i, columnTypes[i]);
                        table.Rows.Add(row);
                    }
                }
                DataSet dataSet = new DataSet();
                dataSet.Tables.Add(table);
                return dataSet;
            }
        }

        /// <summary>
        /// A column's value as the CLR type the callers cast to, or DBNull.
        /// </summary>
        private static object ReadValue(SqliteDataReader reader, int column, Type type)
        {
            if (reader.IsDBNull(column))
                return DBNull.Value;
            if (type == typeof(int))
                return reader.GetInt32(column);
            if (type == typeof(bool))
                return reader.GetBoolean(column);
            if (type == typeof(DateTime))
                return reader.GetDateTime(column);
            if (type == typeof(string))
                return reader.GetString(column);
            return reader.GetInt64(column);
        }
    }
}
