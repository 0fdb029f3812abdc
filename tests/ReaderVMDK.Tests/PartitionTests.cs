using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PrinoVex.IO;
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

        // Entries typed NTFS that hold no volume get readers under one id, the disk reader's: the
        // second disk keeps its other readers and the folders below a flat disk are still read,
        // as they are below a flat disk without partitions.
        [Fact]
        public void ReadersUnderOneIdLoseNoDiskOrFolder()
        {
            using (Host host = new Host(_images.Folder("unformatted")))
            {
                PartitionInfo[] partitions = host.Reader.GetPartitions();
                PartitionInfo[] fat = partitions.Where(p => p.FileSystemType == FileSystemType.FAT16_2).ToArray();

                Assert.Equal(8, partitions.Length);
                Assert.Equal(4, fat.Length);
                Assert.All(fat, p => Assert.True(host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = p })));
            }
        }

        // The marker search works once per process, so it runs in the example host of its own.
        // unsupported-deleted3's boot sectors end a MiB, lie inside one and start a search range.
        [Theory]
        [InlineData("unsupported-deleted", "NTFS offset 1048576 size 20971520")]
        [InlineData("unsupported-deleted3", "NTFS offset 1048064 size 6291456", "NTFS offset 8257536 size 8388608", "NTFS offset 33554432 size 8388608")]
        [InlineData("unsupported-deleted-fat", "FAT16 offset 1048576 size 35651584", "FAT32 offset 37748736 size 50331648")]
        public void MarkerSearchFindsDeletedVolumes(string image, params string[] partitions)
        {
            string listing = RunHost(_images.Folder(image), "--advanced");

            Assert.Matches(@"\b" + partitions.Length + @" partition\(s\)\r?\n", listing);
            foreach (string partition in partitions)
                Assert.Matches(@"\] " + partition + " ", listing);
        }

        // With two such disks in a folder the search runs for each: the partition found keeps one
        // reader, so a scan of all partitions raises its files once.
        [Fact]
        public void MarkerSearchGivesAPartitionFoundOneReader()
        {
            string output = RunHost(_images.Folder("unsupported-two"), "--advanced", "--scan", "all");

            Assert.Single(output.Split('\n'), line => line.StartsWith("file: ") && line.Contains(@"\$Volume "));
        }

        private string RunHost(params string[] args)
        {
            string root = Path.GetDirectoryName(_images.Root);
            while (!File.Exists(Path.Combine(root, "tests", "make-images.sh")))
                root = Path.GetDirectoryName(root);
            string output = Path.GetRelativePath(Path.Combine(root, "tests", "ReaderVMDK.Tests"), System.AppContext.BaseDirectory);
            string hostDll = Path.Combine(root, "examples", "VmdkHost", output, "VmdkHost.dll");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { hostDll }.Concat(args));
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string listing = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return listing;
            }
        }

        // A scanner queues the boot sectors that start in its range, from 1 MiB to 64 KiB past
        // 7 MiB: DEL1's copy at 7 MiB - 1 KiB, not DEL1 itself nor DEL2 at 7.875 MiB; and none
        // once cancelled.
        [Theory]
        [InlineData(false, new long[] { 7339008 })]
        [InlineData(true, new long[0])]
        public void MarkerScannerKeepsToItsRange(bool cancelled, long[] expected)
        {
            ConcurrentlySearchMarkers scanner = new ConcurrentlySearchMarkers { m_StartOffset = 1 << 20, m_EndOffset = (7 << 20) + (64 << 10) };
            scanner.m_FilePath = Path.Combine(_images.Folder("unsupported-deleted3"), "disk-flat.vmdk");
            CancellationTokenSource cancel = new CancellationTokenSource();
            if (cancelled)
                cancel.Cancel();
            WithFreshQueues(() =>
            {
                scanner.ReadPartitionMarker(cancel);
                Assert.Equal(expected, ConcurrentlySearchMarkers.m_NTFSOffset.ToArray());
            });
        }

        // A scan task that fails (the image is gone when it opens it) still completes the queues,
        // so the consumer ends.
        [Fact]
        public void MarkerSearchEndsWhenAScanTaskFails()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[1 << 20]);
            using (Host host = new Host(_images.Folder("empty")))
            using (SysReader image = new SysReader(path))
            {
                typeof(VMDKReader).GetProperty("SysReaderInstance").SetValue(host.Reader, image);
                File.Delete(path);
                MethodInfo consume = typeof(VMDKReader).GetMethod("concurentlyProcessMarkers", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo search = typeof(VMDKReader).GetMethod("concurentlyReadingMarkers", BindingFlags.NonPublic | BindingFlags.Instance);
                WithFreshQueues(() =>
                {
                    Task consumer = Task.Run(() => consume.Invoke(host.Reader, new object[] { new List<PartitionInfo>() }));
                    search.Invoke(host.Reader, null);
                    Assert.True(consumer.Wait(10000));
                });
            }
        }

        // The marker queues are static and completed once per process: the test gets fresh ones,
        // completed after it (which ends a consumer left waiting).
        private static void WithFreshQueues(Action test)
        {
            FieldInfo[] queues = typeof(ConcurrentlySearchMarkers).GetFields(BindingFlags.Public | BindingFlags.Static);
            object[] saved = queues.Select(q => q.GetValue(null)).ToArray();
            foreach (FieldInfo queue in queues)
                queue.SetValue(null, new BlockingCollection<long>(30));
            try
            {
                test();
            }
            finally
            {
                for (int i = 0; i < queues.Length; i++)
                {
                    ((BlockingCollection<long>)queues[i].GetValue(null)).CompleteAdding();
                    queues[i].SetValue(null, saved[i]);
                }
            }
        }
    }
}
