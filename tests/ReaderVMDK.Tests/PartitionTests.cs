using System.Diagnostics;
using System.IO;
using System.Linq;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    [Collection("images")]
    public class PartitionTests
    {
        private readonly Images _images;

        public PartitionTests(Images images)
        {
            _images = images;
        }

        [Fact]
        public void MonolithicSparseListsMbrPartitions()
        {
            using (Host host = new Host(_images.Folder("sparse-mbr")))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions();

                Assert.Equal(2, partitions.Length);
                Assert.Equal(FileSystemType.NTFS, partitions[0].FileSystemType);
                Assert.Equal(20L << 20, partitions[0].TotalSpace);
                // The offset is physical: the grain data starts after 128 sectors of metadata.
                Assert.Equal(128 * 512 + 2048 * 512, partitions[0].Offset);
                Assert.Equal(FileSystemType.ExtendFAT, partitions[1].FileSystemType);
                Assert.Equal(88064L * 512, partitions[1].TotalSpace);
            }
        }

        [Fact]
        public void EmptyFolderGivesNoPartition()
        {
            using (Host host = new Host(_images.Folder("empty")))
            {
                Assert.Empty(host.Reader.GetPartitions());
            }
        }

        // The MBR disk of mbr.sh in the other VMDK kinds; dataStart is where disk sector 0 lies.
        // two-gb-sparse lists its extended entry third.
        [Theory]
        [InlineData("flat-mbr", 0)]
        [InlineData("two-gb-sparse", 128 * 512)]
        public void OtherKindsListMbrPartitions(string image, long dataStart)
        {
            using (Host host = new Host(_images.Folder(image)))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions().Take(2).ToArray();

                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.ExtendFAT }, partitions.Select(p => p.FileSystemType));
                Assert.Equal(new[] { dataStart + 2048 * 512, dataStart + 43008 * 512 }, partitions.Select(p => p.Offset));
                Assert.Equal(new[] { 20L << 20, 88064L * 512 }, partitions.Select(p => p.TotalSpace));
            }
        }

        [Fact]
        public void ScanOfPartitionWithoutReaderReturnsFalse()
        {
            using (Host host = new Host(_images.Folder("two-gb-sparse")))
            {
                PartitionInfo extended = host.Reader.GetPartitions()[2];
                FSReaderScanParams scanParams = new FSReaderScanParams();
                scanParams.CurrentPartitionInfoToScan = extended;

                Assert.Equal(FileSystemType.ExtendedLBA, extended.FileSystemType);
                Assert.False(host.Reader.Scan(scanParams));
            }
        }

        [Fact]
        public void ExtendedPartitionListsLogicalsNotContainer()
        {
            using (Host host = new Host(_images.Folder("flat-extended")))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions().OrderBy(p => p.Offset).ToArray();

                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.NTFS, FileSystemType.FAT16_2 }, partitions.Select(p => p.FileSystemType));
                Assert.Equal(new[] { 2048L * 512, 45056L * 512, 67584L * 512 }, partitions.Select(p => p.Offset));
                Assert.Equal(new[] { 20L << 20, 10L << 20, 16L << 20 }, partitions.Select(p => p.TotalSpace));
            }
        }

        // The extended entry is followed, not ended on: each of the two disks lists its logical
        // drives and the primary entries after it (at their physical offsets, after 128 sectors of
        // metadata).
        [Fact]
        public void SparseExtendedListsLogicalsAndLaterPrimaries()
        {
            using (Host host = new Host(_images.Folder("sparse-extended")))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions().OrderBy(p => p.Offset).ToArray();

                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.NTFS, FileSystemType.FAT16_2, FileSystemType.NTFS, FileSystemType.NTFS }.SelectMany(t => new[] { t, t }), partitions.Select(p => p.FileSystemType));
                Assert.Equal(new[] { 2048L, 45056, 67584, 100352, 116736 }.SelectMany(s => new[] { (128 + s) * 512, (128 + s) * 512 }), partitions.Select(p => p.Offset));
                Assert.Equal(new[] { 20L, 10, 16, 8, 7 }.SelectMany(m => new[] { m << 20, m << 20 }), partitions.Select(p => p.TotalSpace));
            }
        }

        // The table is read from an extent file shorter than the 32 MiB asked for.
        [Fact]
        public void TwoGbSparseWithFewGrainsListsPartitions()
        {
            using (Host host = new Host(_images.Folder("two-gb-small")))
            {
                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.ExtendFAT }, host.Reader.GetPartitions().Select(p => p.FileSystemType));
            }
        }

        // All four primary entries are read, the fourth after the extended slot.
        [Fact]
        public void TwoGbSparseListsFourthPrimaryEntry()
        {
            using (Host host = new Host(_images.Folder("two-gb-extended")))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions();

                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.ExtendedLBA, FileSystemType.NTFS, FileSystemType.NTFS }, partitions.Select(p => p.FileSystemType));
                Assert.Equal((128 + 116736L) * 512, partitions[3].Offset);
            }
        }

        // NTFS-typed entries without an NTFS boot sector get a reader each, and the FAT32 entry after
        // them still gets its own.
        [Fact]
        public void UnformattedNtfsEntriesLeaveLaterReadersInPlace()
        {
            using (Host host = new Host(_images.Folder("unformatted-ntfs")))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions();

                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.NTFS, FileSystemType.ExtendFAT }, partitions.Select(p => p.FileSystemType));
                Assert.All(partitions, p => Assert.True(VMDKReader.fileSystemReaders.ContainsKey(p.PartitionID.ReaderId)));
                Assert.Equal(3, partitions.Select(p => p.PartitionID.ReaderId).Distinct().Count());
            }
        }

        [Theory]
        [InlineData("flat-gpt", 0)]
        [InlineData("sparse-gpt", 128 * 512)]
        public void GptVolumesCarryTheirNames(string image, long dataStart)
        {
            using (Host host = new Host(_images.Folder(image)))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions();

                Assert.Equal(new[] { "NTFS data", "FAT data" }, partitions.Select(p => p.PartitionLabel));
                Assert.Equal(new[] { FileSystemType.NTFS, FileSystemType.FAT32 }, partitions.Select(p => p.FileSystemType));
                Assert.Equal(new[] { dataStart + 2048 * 512, dataStart + 43008 * 512 }, partitions.Select(p => p.Offset));
                // The last LBA of an entry is inclusive.
                Assert.Equal(new[] { 20L << 20, 42L << 20 }, partitions.Select(p => p.TotalSpace));
            }
        }

        [Fact]
        public void SubfoldersListEachDisk()
        {
            using (Host host = new Host(_images.Folder("subfolders")))
            {
                long[] offsets = host.Reader.GetPartitions().Select(p => p.Offset).OrderBy(o => o).ToArray();

                // The flat disk's partitions at their disk offsets, the sparse disk's after its metadata.
                Assert.Equal(new[] { 2048L * 512, 128 * 512 + 2048L * 512, 43008L * 512, 128 * 512 + 43008L * 512 }, offsets);
            }
        }

        [Fact]
        public void TextFileNamedVmdkGivesNoPartition()
        {
            using (Host host = new Host(_images.Folder("not-vmdk")))
            {
                Assert.Empty(host.Reader.GetPartitions());
                Assert.Empty(host.Reader.GetPartitions(new FSReaderScanParams()));
            }
        }

        [Fact]
        public void AdvanceWalkFindsLostPartition()
        {
            using (Host host = new Host(_images.Folder("lost-partition")))
            {
                PartitionInfo lost = Assert.Single(host.Reader.GetPartitions(new FSReaderScanParams()), p => p.PartitionLabelWMI == "Lost-Partition");

                Assert.Equal(FileSystemType.NTFS, lost.FileSystemType);
                Assert.Equal(2048L * 512, lost.Offset);
                Assert.Equal(20L << 20, lost.TotalSpace);
            }
        }

        [Fact]
        public void UnsupportedTypeFallsBackToOneCarvingPartition()
        {
            using (Host host = new Host(_images.Folder("unsupported")))
            {
                int readersBefore = VMDKReader.fileSystemReaders.Count;
                PartitionInfo raw = Assert.Single(host.Reader.GetPartitions(new FSReaderScanParams()));

                Assert.Equal(FileSystemType.DataCarving, raw.FileSystemType);
                Assert.Equal(64L << 20, raw.TotalSpace);
                Assert.IsType<DataCaving>(VMDKReader.fileSystemReaders[raw.PartitionID.ReaderId]);
                Assert.Equal(readersBefore + 1, VMDKReader.fileSystemReaders.Count);
                // The readers are static: a later scan of all partitions in this process would carve too.
                VMDKReader.fileSystemReaders.Remove(raw.PartitionID.ReaderId);
            }
        }

        // The marker search works once per process, so it runs in the example host of its own.
        [Fact]
        public void MarkerSearchFindsDeletedNtfs()
        {
            string root = Path.GetDirectoryName(_images.Root);
            while (!File.Exists(Path.Combine(root, "tests", "make-images.sh")))
                root = Path.GetDirectoryName(root);
            string output = Path.GetRelativePath(Path.Combine(root, "tests", "ReaderVMDK.Tests"), System.AppContext.BaseDirectory);
            string hostDll = Path.Combine(root, "examples", "VmdkHost", output, "VmdkHost.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { hostDll, _images.Folder("unsupported-deleted"), "--advanced" });
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string listing = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.Matches(@"\b1 partition\(s\)\r?\n\[0\] NTFS offset 1048576 size 20971520 ", listing);
            }
        }
    }
}
