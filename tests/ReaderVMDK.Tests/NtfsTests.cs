/*
 * Runs NTFS partitions from the generated images through VMDKReader and checks the folders, files,
 * paths, contents, progress and stopping that the Host records. It then tests NTFSReader's static
 * helpers and ParseRecord on records built by hand. Record, Resident, FileName and NonResidentData
 * lay out bytes in the NTFS on-disk format. Several tests depend on the order in which a quick
 * scan raises files, and one test changes the process-wide ConfigurationSettings.IsDataBaseMode.
 * Because of that, the class stays in the serial images collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrinoVex.Storage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    /// <summary>
    /// NTFS partitions scanned, stored, listed and read through VMDKReader as a host does
    /// (tests/images/ntfs.sh), then the rules of the NTFS reader.
    /// </summary>
    [Collection("images")]
    public class NtfsTests
    {
        private readonly Images _images;

        public NtfsTests(Images images)
        {
            _images = images;
        }

        /// <summary>
        /// With no partition given, it scans the first partition found. It returns that same object
        /// so a later scan can reuse it.
        /// </summary>
        private static PartitionInfo Scan(Host host, ScanType scanType, PartitionInfo partition = null)
        {
            partition = partition ?? host.Reader.GetPartitions()[0];
            Assert.True(host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = partition, ScanType = scanType }));
            return partition;
        }

        private static string Root(PartitionInfo partition)
        {
            // For label "Data" and letter "E" this gives \Data(E)\Partition(NTFS), which is the
            // prefix of every path the scan raises.
            return @"\" + partition.PartitionLabel + "(" + partition.PartitionLetter + @")\Partition(NTFS)";
        }

        private static IEnumerable<SysFile> UserFiles(Host host)
        {
            // NTFS metadata files have names that begin with "$", so this leaves only the files
            // the image script wrote.
            return host.Files.Where(f => !f.Name.StartsWith("$"));
        }

        [Theory]
        [InlineData("ntfs-sparse")]
        [InlineData("ntfs-flat")]
        public void QuickScanRaisesEveryFolderAndFileWithItsPath(string image)
        {
            using (Host host = new Host(_images.Folder(image)))
            {
                string root = Root(Scan(host, ScanType.QuickScan));

                // Assert.Equal compares sequences in order, so this also checks the order in which
                // the scan raises folders. Paths that contain '$' are metadata folders and are
                // dropped.
                Assert.Equal(new[] { "", @"\docs", @"\docs\sub" }.Select(p => root + p), host.Folders.Select(f => f.FolderPath).Where(p => !p.Contains('$')));
                Assert.Equal(new[] { @"\small.txt", @"\docs\big.txt", @"\docs\sub\empty.txt", @"\docs\sub\note.txt", @"\gone.txt" }.Select(p => root + p), UserFiles(host).Select(f => f.FolderPath));
                // gone.txt is the only file that has been deleted, and it still comes last in the
                // list above.
                Assert.Equal(new[] { "gone.txt" }, host.Files.Where(f => f.Deleted).Select(f => f.Name));
                Assert.Equal(100, host.Progress.Last());
            }
        }

        [Fact]
        public void ReadGivesEveryFileAsWrittenAndMinusOneForAnUnknownId()
        {
            string folder = _images.Folder("ntfs-sparse");
            using (Host host = new Host(folder))
            {
                Scan(host, ScanType.QuickScan);

                foreach (SysFile file in UserFiles(host))
                    Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "files", file.Name)), host.ReadAll(file));
                // Node 9999 does not exist in the image. A real parent id is reused so that only
                // the node number is unknown.
                FileID unknown = new FileID { FileNodeNumber = 9999, ParentFolderID = host.Files[0].FileID.ParentFolderID };
                Assert.Equal(-1, host.Reader.Read(unknown, out byte[] _, 0, 0, @"\nowhere"));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GetFolderFilesListsTheFolderFiles(bool dataBaseMode)
        {
            using (Host host = new Host(_images.Folder("ntfs-sparse")))
            {
                Scan(host, ScanType.QuickScan);
                SysFolder sub = host.Folders.Single(f => f.Name == "sub");
                // The list is cleared so that only the files raised by GetFolderFiles are counted.
                host.Files.Clear();

                // IsDataBaseMode is static, so it is restored in finally even if GetFolderFiles
                // throws.
                bool setting = ConfigurationSettings.IsDataBaseMode;
                ConfigurationSettings.IsDataBaseMode = dataBaseMode;
                try
                {
                    host.Reader.GetFolderFiles(sub.FolderID, sub.FolderPath);
                }
                finally
                {
                    ConfigurationSettings.IsDataBaseMode = setting;
                }

                // The names are sorted because the two modes may raise the files in different
                // orders.
                Assert.Equal(new[] { "empty.txt", "note.txt" }, host.Files.Select(f => f.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void GetFilesGivesTheFilesOfKnownIdsOnly()
        {
            using (Host host = new Host(_images.Folder("ntfs-sparse")))
            {
                Scan(host, ScanType.QuickScan);
                // Take(2) gives small.txt then big.txt, because of the scan order checked in the
                // quick scan test.
                SysFile[] two = UserFiles(host).Take(2).ToArray();
                FileID unknown = new FileID { FileNodeNumber = 9999, ParentFolderID = two[0].FileID.ParentFolderID };

                Assert.Equal(new[] { "small.txt", "big.txt" }, host.Reader.GetFiles(two.Select(f => f.FileID).ToArray()).Select(f => f.Name));
                Assert.Equal(new[] { 42L, 288894L }, host.Reader.GetFiles(two.Select(f => new KeyValuePair<FileID, string>(f.FileID, f.FolderPath)).ToList()).Select(f => f.ActualSize));
                // Either null or an empty result is accepted for an id that does not exist.
                Assert.Empty(host.Reader.GetFiles(new[] { unknown }) ?? new SysFile[0]);
            }
        }

        [Fact]
        public void SecondScanOfThePartitionLoadsItsFoldersFromTheDatabase()
        {
            using (Host host = new Host(_images.Folder("ntfs-sparse")))
            {
                PartitionInfo partition = Scan(host, ScanType.QuickScan);
                host.Folders.Clear();
                host.Files.Clear();

                // The partition object is the same one as before, so this second scan raises
                // folders again but no files.
                Scan(host, ScanType.QuickScan, partition);

                Assert.Empty(host.Files);
                Assert.Contains(Root(partition) + @"\docs\sub", host.Folders.Select(f => f.FolderPath));
            }
        }

        [Fact]
        public void FullScanFindsTheFilesOfTheQuickScan()
        {
            using (Host host = new Host(_images.Folder("ntfs-sparse")))
            {
                PartitionInfo partition = Scan(host, ScanType.QuickScan);
                // Each file is keyed by path plus its Deleted flag, for example ...\gone.txtTrue,
                // so a full scan must also find the same deleted state.
                List<string> quick = host.Files.Select(f => f.FolderPath + f.Deleted).OrderBy(p => p).ToList();
                host.Files.Clear();

                Scan(host, ScanType.FullScan, partition);

                Assert.Equal(quick, host.Files.Select(f => f.FolderPath + f.Deleted).OrderBy(p => p));
            }
        }

        [Fact]
        public void ScanWithoutPartitionScansEveryPartition()
        {
            using (Host host = new Host(_images.Folder("ntfs-sparse")))
            {
                // GetPartitions runs first so the reader knows both partitions before a scan that
                // names none.
                host.Reader.GetPartitions();

                Assert.True(host.Reader.Scan(new FSReaderScanParams { ScanType = ScanType.QuickScan }));

                Assert.Equal(2, host.PartitionsFound.Count);
                Assert.Contains("small.txt", host.Files.Select(f => f.Name));
                // more.txt is only on the second partition.
                Assert.Contains("more.txt", host.Files.Select(f => f.Name));
            }
        }

        [Fact]
        public async Task StopScanFromAnotherThreadEndsAFullScanSoon()
        {
            using (Host host = new Host(_images.Folder("ntfs-large")))
            {
                PartitionInfo partition = host.Reader.GetPartitions()[0];
                ManualResetEventSlim sweeping = new ManualResetEventSlim();
                // Any percent above 0 means the full sweep has started, so StopScan is sent
                // mid-sweep rather than before the scan begins.
                host.Reader.eUpdatePercent += percent => { if (percent > 0) sweeping.Set(); };
                Task<bool> scan = Task.Run(() => host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = partition, ScanType = ScanType.FullScan }));

                Assert.True(sweeping.Wait(30000));
                host.Reader.StopScan();

                // The whole sweep of the 2 GiB partition takes seconds.
                Assert.Same(scan, await Task.WhenAny(scan, Task.Delay(1500)));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FixUpRestoresTheEndOfEveryBlockUnlessOneIsTorn(bool torn)
        {
            byte[] record = new byte[1024];
            // Update sequence number 7 at 0x30, then the real last two bytes of both blocks.
            new byte[] { 7, 0, 0xAA, 0xBB, 0xCC, 0xDD }.CopyTo(record, 0x30);
            // The update sequence array starts at 0x30 and holds 3 entries: the sequence number,
            // then the saved last two bytes of each of the two 512-byte blocks.
            record[4] = 0x30;
            record[6] = 3;
            // Both block ends must hold the sequence number 7. Setting 1022 to 6 makes the second
            // block torn, so ApplyFixUp returns false.
            record[510] = record[1022] = 7;
            if (torn)
                record[1022] = 6;

            Assert.Equal(!torn, NTFSReader.ApplyFixUp(record));
            if (!torn)
                Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD }, new[] { record[510], record[511], record[1022], record[1023] });
        }

        [Theory]
        // 16 clusters at 1024 (offset in 2 bytes).
        [InlineData(new byte[] { 0x21, 0x10, 0x00, 0x04, 0x00 }, new long[] { 1024, 16 })]
        // Offsets are relative and signed: 0xF0 is -16, 0x00FF is +255 (the high byte keeps it positive).
        [InlineData(new byte[] { 0x21, 0x10, 0x00, 0x04, 0x11, 0x08, 0xF0, 0x21, 0x02, 0xFF, 0x00, 0x00 }, new long[] { 1024, 16, 1008, 8, 1263, 2 })]
        // A sparse run (no offset) has no cluster and leaves the base for the next run.
        [InlineData(new byte[] { 0x21, 0x10, 0x00, 0x04, 0x01, 0x04, 0x11, 0x02, 0x20, 0x00 }, new long[] { 1024, 16, -1, 4, 1056, 2 })]
        public void DataRunsDecodeToClustersAndCounts(byte[] runList, long[] expected)
        {
            // Each pair is (first cluster, cluster count), with -1 as the cluster of a sparse run.
            // The header's low nibble gives the number of length bytes and the high nibble the
            // number of offset bytes.
            List<KeyValuePair<long, long>> runs = NTFSReader.DecodeDataRuns(runList, 0, runList.Length);

            Assert.Equal(expected, runs.SelectMany(r => new[] { r.Key, r.Value }));
        }

        [Fact]
        public void RecordGivesTheLongNameTheShortNameAndAbsoluteDataRuns()
        {
            // The record is not in use, so the file is deleted. The Win32 name becomes Name and
            // the DOS name ShortName. The runs decode to 16 clusters at cluster 1024, then 8
            // clusters at 1024 - 16 = 1008.
            byte[] record = Record(false, Resident(0x10, new byte[0x48]), FileName("BIGFIL~1.TXT", 2), FileName("big file.txt", 1),
                NonResidentData(70000, 0x21, 0x10, 0x00, 0x04, 0x11, 0x08, 0xF0, 0x00));

            SysFile file = (SysFile)Reader().ParseRecord(record, 5000, 70);

            Assert.Equal(("big file.txt", "BIGFIL~1.TXT", 5L, true, false, 70000L), (file.Name, file.ShortName, file.FileID.ParentFolderID.FolderNodeNumber, file.Deleted, file.IsDataResident, file.ActualSize));
            // The runs come out in bytes, relative to the disk: 1048576 + 1024 × 4096 = 5242880
            // for the start, and 16 × 4096 = 65536 for the length.
            Assert.Equal(new[] { (1048576L + 1024 * 4096, 16L * 4096), (1048576L + 1008 * 4096, 8L * 4096) }, ((List<DataRunAttribute>)file.VMReaderStream).Select(r => (r.VCNOffset, r.ClusterLength)));
        }

        [Fact]
        public void RecordGivesResidentDataAsRecordOffsetAndOffsetInside()
        {
            byte[] name = FileName("a.txt", 3);
            byte[] record = Record(true, name, Resident(0x80, Encoding.ASCII.GetBytes("hello")));

            SysFile file = (SysFile)Reader().ParseRecord(record, 5000, 70);

            // A name in namespace 3 serves as both names. ReaderStream is the record offset 5000.
            // VMReaderStream is where "hello" starts: 0x38 + 104 (the 76-byte name value padded
            // inside its attribute) + 0x18 header = 184.
            Assert.Equal(("a.txt", false, true, 5L, 5000L, 0x38L + name.Length + 0x18), (file.ShortName, file.Deleted, file.IsDataResident, file.ActualSize, (long)file.ReaderStream, (long)file.VMReaderStream));
        }

        private NTFSReader Reader()
        {
            using (Host host = new Host(_images.Folder("empty")))
                return new NTFSReader(host.Reader, new PartitionInfo { Offset = 1048576, BytesPerCluster = 4096, PartitionID = new PartitionId("r", "1048576") }, null);
        }

        /// <summary>A 1024-byte record holding the attributes; the update sequence number 1 ends both blocks.</summary>
        private static byte[] Record(bool inUse, params byte[][] attributes)
        {
            byte[] record = new byte[1024];
            Encoding.ASCII.GetBytes("FILE").CopyTo(record, 0);
            // Byte 4 holds the update sequence array offset and byte 6 its count. Byte 0x14 holds
            // the first attribute's offset and byte 0x16 the in-use flag.
            record[4] = 0x30;
            record[6] = 3;
            record[0x14] = 0x38;
            record[0x16] = (byte)(inUse ? 1 : 0);
            int offset = 0x38;
            foreach (byte[] attribute in attributes)
            {
                attribute.CopyTo(record, offset);
                offset += attribute.Length;
            }
            // 0xFFFFFFFF ends the attribute list. The used size stored at 0x18 counts those 4
            // bytes and 4 more.
            BitConverter.GetBytes(0xFFFFFFFF).CopyTo(record, offset);
            BitConverter.GetBytes(offset + 8).CopyTo(record, 0x18);
            // Sequence number 1 at the array and at both block ends lets fix-up pass. The zero
            // saved entries then turn bytes 510 and 1022 back to 0.
            record[0x30] = record[510] = record[1022] = 1;
            return record;
        }

        private static byte[] Resident(uint type, byte[] value)
        {
            // The length is rounded up to a multiple of 8. For example, a 5-byte value gives (24 +
            // 5 + 7) & ~7 = 32.
            byte[] attribute = new byte[(0x18 + value.Length + 7) & ~7];
            BitConverter.GetBytes(type).CopyTo(attribute, 0);
            BitConverter.GetBytes(attribute.Length).CopyTo(attribute, 4);
            // The value length goes at 0x10 and the value offset at 0x14. Both values are measured
            // from the attribute's start.
            BitConverter.GetBytes(value.Length).CopyTo(attribute, 0x10);
            attribute[0x14] = 0x18;
            value.CopyTo(attribute, 0x18);
            return attribute;
        }

        /// <summary>$FILE_NAME in the root, in a namespace: 1 Win32, 2 DOS, 3 both.</summary>
        private static byte[] FileName(string name, byte nameSpace)
        {
            byte[] value = new byte[0x42 + name.Length * 2];
            // The parent reference is record 5, the NTFS root folder. Byte 0x40 holds the name
            // length in UTF-16 characters and byte 0x41 the namespace.
            value[0] = 5;
            value[0x40] = (byte)name.Length;
            value[0x41] = nameSpace;
            Encoding.Unicode.GetBytes(name).CopyTo(value, 0x42);
            return Resident(0x30, value);
        }

        private static byte[] NonResidentData(long size, params byte[] runList)
        {
            byte[] attribute = new byte[(0x40 + runList.Length + 7) & ~7];
            BitConverter.GetBytes(0x80u).CopyTo(attribute, 0);
            BitConverter.GetBytes(attribute.Length).CopyTo(attribute, 4);
            // Byte 8 set to 1 marks the attribute non-resident. The run list offset goes at 0x20
            // and the real data size at 0x30.
            attribute[8] = 1;
            attribute[0x20] = 0x40;
            BitConverter.GetBytes(size).CopyTo(attribute, 0x30);
            runList.CopyTo(attribute, 0x40);
            return attribute;
        }
    }
}
