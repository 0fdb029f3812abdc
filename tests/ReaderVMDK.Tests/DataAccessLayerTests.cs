/*
 * Tests the scan database behind the storage reader. Each test inserts items through the shared
 * DataAccessLayerClass instance under a fresh Guid reader id, so rows from other tests cannot
 * match. NewFile builds a resident or a non-resident file with every field set. Describe flattens
 * a file into one string, so a single comparison covers a whole round trip through the reader's
 * GetFiles. Other tests check the column layout of the DAL's folder and file queries, deletion,
 * and when CreateDataBase reports an existing database for a partition and scan type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using StorageDAL;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    /// <summary>
    /// The scan database. In the images collection: the database is one shared instance.
    /// </summary>
    [Collection("images")]
    public class DataAccessLayerTests
    {
        private readonly Images _images;
        /// <summary>
        /// Every test instance gets the same object, so its state, such as m_isDataBaseExists,
        /// changes with each CreateDataBase call.
        /// </summary>
        private readonly DataAccessLayerClass _dal = DataAccessLayerClass.Instance();

        public DataAccessLayerTests(Images images)
        {
            _images = images;
        }

        /// <summary>
        /// The parent folder sits on a partition at offset 1048576. Resident files carry long
        /// values in ReaderStream and VMReaderStream; non-resident files carry three data runs.
        /// </summary>
        private static SysFile NewFile(string readerId, long node, long parent, bool resident)
        {
            SysFile file = new SysFile();
            file.FileID = new FileID();
            file.FileID.FileNodeNumber = node;
            file.FileID.ParentFolderID = new FolderID(readerId, "1048576", parent.ToString());
            file.Name = "f" + node + ".bin";
            file.ShortName = "F" + node;
            file.FolderPath = @"\VOL(E)\Partition(NTFS)\dir\" + file.Name;
            file.Attributes = 0x20;
            file.Deleted = !resident;
            // The 2345 extra ticks lie below millisecond precision, so the round trip must keep
            // full ticks, which Describe compares.
            file.Created = new DateTime(2021, 3, 4, 5, 6, 7, 891).AddTicks(2345);
            file.Modified = file.Created.AddDays(1);
            file.LastAccess = file.Created.AddDays(2);
            file.ActualSize = resident ? 100 : 5000;
            file.SizeOnDisk = resident ? 0 : 8192;
            file.IsDataResident = resident;
            if (resident)
            {
                // 3L << 33 is 25769803776, beyond 32 bits, so storage must keep all 64 bits.
                file.ReaderStream = 3L << 33;
                file.VMReaderStream = 24L;
            }
            else
            {
                // The runs form a list linked both ways by index. PreviousIndex runs -1, 0, 1 and
                // NextIndex runs 1, 2, -1, with -1 marking each end.
                List<DataRunAttribute> runs = new List<DataRunAttribute>();
                for (int i = 0; i < 3; i++)
                    runs.Add(new DataRunAttribute { Index = i, PreviousIndex = i - 1, NextIndex = i == 2 ? -1 : i + 1, LogicalVCNOffsetInCluster = 90 - i,
                        VCNOffset = (90 - i) * 4096L + (5L << 32), LogicalClusterLength = 1, ClusterLength = 4096, OffsetRealtiveToPreviousOperation = (DataRunAttribute.Operation)(i % 3) });
                file.VMReaderStream = runs;
            }
            return file;
        }

        private static string Describe(SysFile f)
        {
            // Non-resident files are described by all eight fields of each run in list order;
            // resident files by VMReaderStream's own text.
            string runs = f.VMReaderStream is List<DataRunAttribute> list
                ? string.Join(";", list.Select(r => $"{r.Index},{r.LogicalVCNOffsetInCluster},{r.VCNOffset},{r.LogicalClusterLength},{r.ClusterLength},{r.PreviousIndex},{r.NextIndex},{r.OffsetRealtiveToPreviousOperation}"))
                : f.VMReaderStream.ToString();
            // ReaderStream appears only for resident files; a non-resident file has none set, and
            // comparing it would need it to round-trip as well.
            return $"{f.ActualSize}|{f.Attributes}|{f.Created.Ticks}|{f.Deleted}|{f.FileID.FileNodeNumber}|{f.FileID.ParentFolderID.FolderNodeNumber}|" +
                $"{f.FileID.ParentFolderID.PartitionID.PartitionIdOrOffset}|{f.FileID.ParentFolderID.PartitionID.ReaderId}|{f.FolderPath}|{f.IsDataResident}|" +
                $"{f.LastAccess.Ticks}|{f.Modified.Ticks}|{f.Name}|{runs}|{f.ShortName}|{f.SizeOnDisk}|{(f.IsDataResident ? f.ReaderStream : "")}";
        }

        [Fact]
        public void ScanOfAllPartitionsRaisesThemAndStoredFilesComeBackThroughGetFiles()
        {
            using (Host host = new Host(_images.Folder("sparse-mbr")))
            {
                // The list is taken first, so the scan below can be checked to raise one
                // PartitionFound per listed partition.
                PartitionInfo[] partitions = host.Reader.GetPartitions();
                // A null CurrentPartitionInfoToScan scans every partition on the image.
                host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = null, ScanType = ScanType.QuickScan });
                Assert.Equal(partitions.Length, host.PartitionsFound.Count);
                // The last progress report must be 100, even when some partitions hold no data.
                Assert.Equal(100, host.Progress.Last());

                string readerId = Guid.NewGuid().ToString();
                // Sets the DAL up for this new reader id and partition offset before the inserts.
                _dal.CreateDataBase(new PartitionId(readerId, "1048576"), ScanType.QuickScan);
                SysFile resident = NewFile(readerId, 64, 5, true), nonResident = NewFile(readerId, 65, 70, false);
                _dal.Insert(resident, null);
                _dal.Insert(nonResident, null);
                // The inserts are committed before the reader looks the files up.
                _dal.commitTransaction();

                SysFile[] files = host.Reader.GetFiles(new[] { resident.FileID, nonResident.FileID });
                // Each file must come back equal in every field Describe covers, including the
                // non-resident file's three runs.
                Assert.Equal(new[] { Describe(resident), Describe(nonResident) }, files.Select(Describe));
                // An id with no stored row gives null, not an empty array.
                Assert.Null(host.Reader.GetFiles(new[] { NewFile(readerId, 66, 5, true).FileID }));
            }
        }

        [Fact]
        public void FoldersAndFolderFilesComeBackAsTheCallersCastThem()
        {
            string readerId = Guid.NewGuid().ToString();
            _dal.CreateDataBase(new PartitionId(readerId, "1048576"), ScanType.FullScan);
            SysFolder folder = new SysFolder { FolderID = new FolderID(readerId, "1048576", "70"), ParentFolderID = 5, Name = "dir", FolderPath = @"\VOL(E)\Partition(NTFS)\dir",
                Attributes = 0x10, Deleted = true, Created = new DateTime(2020, 1, 2), Modified = new DateTime(2020, 1, 3), LastAccess = new DateTime(2020, 1, 4) };
            // Folder 70 has its parent at 5. ShortName is left unset, and the select below checks
            // what it comes back as.
            _dal.Insert(folder, null);
            SysFile kept = NewFile(readerId, 80, 70, true), deleted = NewFile(readerId, 81, 70, false);
            _dal.Insert(kept, null);
            // Node 82 belongs to folder 71, so the folder listing of 70 must not include it.
            _dal.Insert(NewFile(readerId, 82, 71, true), null);
            _dal.Insert(deleted, null);
            // The deleted file is inserted first and then removed, so the queries below must not
            // return it.
            _dal.Delete(deleted, null);
            _dal.InsertIntoFolderItem(70);

            // Positional columns: 0 Attributes, 1 Created, 2 Deleted, 3 folder node, 4 parent, 5
            // partition offset, 6 reader id, 7 path, then 8 LastAccess, 9 Modified, 10 Name, 11
            // ShortName and 12.
            DataRow r = Assert.Single(_dal.getAllFoldersFromDatabase().Tables[0].Rows.Cast<DataRow>());
            Assert.Equal((0x10, new DateTime(2020, 1, 2), true, 70L, 5L, 1048576L, readerId, folder.FolderPath),
                ((int)r[0], (DateTime)r[1], (bool)r[2], (long)r[3], (long)r[4], (long)r[5], (string)r[6], (string)r[7]));
            // The unset ShortName comes back as an empty string, not as DBNull.
            Assert.Equal((new DateTime(2020, 1, 4), new DateTime(2020, 1, 3), "dir", "", true),
                ((DateTime)r[8], (DateTime)r[9], (string)r[10], (string)r[11], (bool)r[12]));

            // Only the kept file is listed: node 82 is under another folder and node 81 was
            // deleted.
            DataRow f = Assert.Single(_dal.getFolderFilesFromDataBase(folder.FolderID, folder.FolderPath).Tables[0].Rows.Cast<DataRow>());
            // Column 4 is the file node, column 13 VMReaderStream and column 16 ReaderStream, all
            // read back as long.
            Assert.Equal((80L, 24L, 3L << 33), ((long)f[4], (long)f[13], (long)f[16]));
            // Column 17 is the key for the file's run rows; a resident file has none.
            Assert.Empty(_dal.getDataRunAttributesFromDataBase((string)f[17]).Tables[0].Rows);
            // Looking up the deleted file by its id finds no row.
            Assert.Empty(_dal.getFileFromDataBase(deleted.FileID).Tables[0].Rows);
        }

        [Fact]
        public void DatabaseExistsOnlyForAPartitionAndScanTypeWhoseScanEnded()
        {
            PartitionId partition = new PartitionId(Guid.NewGuid().ToString(), "0");
            _dal.CreateDataBase(partition, ScanType.QuickScan);
            // A partition never written before has no database.
            Assert.False(_dal.m_isDataBaseExists);
            _dal.Insert(new PartitionInfo { PartitionID = partition }, null);
            // A partition row committed on its own is not enough for the database to count as
            // existing.
            _dal.commitTransaction();
            _dal.CreateDataBase(partition, ScanType.QuickScan);
            Assert.False(_dal.m_isDataBaseExists);
            _dal.InsertIntoFolderItem(-100);

            // Only after InsertIntoFolderItem(-100) does the answer change, and only for the scan
            // type used: the FullScan database still does not exist.
            _dal.CreateDataBase(partition, ScanType.FullScan);
            Assert.False(_dal.m_isDataBaseExists);
            _dal.CreateDataBase(partition, ScanType.QuickScan);
            // The QuickScan database now counts as existing, and checking the FullScan one first
            // did not change that.
            Assert.True(_dal.m_isDataBaseExists);
        }
    }
}
