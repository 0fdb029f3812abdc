/*
 * Checks exFAT reading in three ways. A quick scan of an image must raise the expected folders,
 * files, sizes and deleted flags, end its progress at 100, and read every file back equal to its
 * .data copy. A directory entry set, changed in one way at a time, must parse or be rejected by
 * its checksum. On a volume built in memory, a file's clusters must map to byte runs both with and
 * without the no-FAT-chain flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoVex.IO;
using PrinoVex.Storage;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;
using Xunit;

namespace ReaderVMDK.Tests
{
    [Collection("images")]
    public class ExFatTests
    {
        private readonly Images _images;

        public ExFatTests(Images images)
        {
            _images = images;
        }

        [Fact]
        public void QuickScanOfExFatPartitionRaisesTreeAndReadsFilesBack()
        {
            string folder = _images.Folder("sparse-exfat");
            using (Host host = new Host(folder))
            {
                PartitionInfo partition = Assert.Single(host.Reader.GetPartitions());
                Assert.True(host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = partition, ScanType = ScanType.QuickScan }));

                // Tail cuts off the label and letter in front of "\Partition(exFAT)", so paths
                // compare the same whatever the volume is called. A path without that part makes
                // Substring throw.
                string Tail(string path) => path.Substring(path.IndexOf(@"\Partition(exFAT)"));
                Assert.Equal(new[] { @"\Partition(exFAT)", @"\Partition(exFAT)\Docs" }, host.Folders.Select(f => Tail(f.FolderPath)));
                // Each expected string is path, size and deleted flag, and the sequence is
                // compared in the order the reader raised the files.
                Assert.Equal(new[] { @"\Partition(exFAT)\big.bin 16507 False", @"\Partition(exFAT)\gone.txt 3000 True", @"\Partition(exFAT)\Docs\a rather long file name.txt 9192 False" },
                    host.Files.Select(f => Tail(f.FolderPath) + " " + f.ActualSize + " " + f.Deleted));
                Assert.Equal(100, host.Progress.Last());
                // Each file, the deleted gone.txt included, has its expected contents in the image
                // folder under its name plus ".data".
                foreach (SysFile file in host.Files)
                    Assert.Equal(File.ReadAllBytes(Path.Combine(folder, file.Name + ".data")), host.ReadAll(file));
            }
        }

        // The entry set of \Docs\a rather long file name.txt as the image script wrote it
        // (fsck.exfat finds its checksum right): file, stream extension (cluster 9, 9192 bytes,
        // FAT chain) and two file-name entries.
        private const string LongNameSet = "8503dcb5200000008f52b1588f52b1588f52b158000000000000000000000000" +
            "c001001befc10000e8230000000000000000000009000000e823000000000000" +
            "c1006100200072006100740068006500720020006c006f006e00670020006600" +
            "c10069006c00650020006e0061006d0065002e00740078007400000000000000";

        [Theory]
        [InlineData("as written", false, false)]
        [InlineData("in-use bits clear", false, true)]
        [InlineData("name changed", true, false)]
        [InlineData("only the file entry not in use", true, false)]
        public void EntrySetIsParsedWhenItsChecksumHolds(string change, bool rejected, bool deleted)
        {
            byte[] set = Convert.FromHexString(LongNameSet);
            if (change == "in-use bits clear")
                for (int i = 0; i < set.Length; i += 32)
                    set[i] &= 0x7F;
            if (change == "name changed")
                set[70] = (byte)'Z';
            if (change == "only the file entry not in use")
                set[0] = 0x05;
            // 32 zero bytes come before the set, so ParseEntrySet must read from the offset it is
            // given, not from zero.
            byte[] directory = new byte[32].Concat(set).ToArray();

            exFATReader.EntrySet entry = exFATReader.ParseEntrySet(directory, 32);

            if (rejected)
            {
                Assert.Null(entry);
                return;
            }
            Assert.Equal("a rather long file name.txt", entry.Name);
            Assert.Equal(deleted, entry.Deleted);
            // Four entries: the file entry, the stream extension and the two file-name entries.
            Assert.Equal(4, entry.EntryCount);
            Assert.Equal(0x20, entry.Attributes);
            Assert.False(entry.NoFatChain);
            Assert.Equal(9, entry.FirstCluster);
            Assert.Equal(9192, entry.DataLength);
            Assert.Equal(new DateTime(2024, 5, 17, 10, 20, 30), entry.Modified);
        }

        // A volume of 512-byte clusters at byte 4096 of the file: FAT at sector 1, heap at
        // sector 2, so cluster c lies at 4096 + 1024 + (c - 2) * 512. The FAT chains 9 -> 7 -> 8.
        [Theory]
        [InlineData(true, new long[] { 8704, 1536 })]
        [InlineData(false, new long[] { 8704, 512, 7680, 1024 })]
        public void NoFatChainDataIsContiguousElseTheFatChainIsFollowed(bool noFatChain, long[] runs)
        {
            // The boot fields are written at their exFAT offsets: name at 3, FAT offset 80, heap
            // offset 88, cluster count 92, root cluster 96 and the bytes-per-sector shift 9 at
            // 108. The sectors-per-cluster shift at 109 stays 0, which gives one sector per
            // cluster.
            byte[] image = new byte[4096 + 1024 + 30 * 512];
            "EXFAT   "u8.ToArray().CopyTo(image, 4096 + 3);
            BitConverter.GetBytes(1).CopyTo(image, 4096 + 80);
            BitConverter.GetBytes(2).CopyTo(image, 4096 + 88);
            BitConverter.GetBytes(30).CopyTo(image, 4096 + 92);
            BitConverter.GetBytes(2).CopyTo(image, 4096 + 96);
            image[4096 + 108] = 9;
            // The FAT starts one sector into the volume, so entry n lies at 4096 + 512 + 4n.
            BitConverter.GetBytes(7).CopyTo(image, 4096 + 512 + 9 * 4);
            BitConverter.GetBytes(8).CopyTo(image, 4096 + 512 + 7 * 4);
            BitConverter.GetBytes(uint.MaxValue).CopyTo(image, 4096 + 512 + 8 * 4);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            try
            {
                using (SysReader sysReader = new SysReader(path))
                {
                    PartitionInfo partition = new PartitionInfo { Offset = 4096, PartitionID = new PartitionId("id", "4096") };
                    exFATReader reader = new exFATReader(new VMDKReader(new StorageParams()), partition, sysReader);
                    // GetPartitionInformation reads the boot sector at partition.Offset and must
                    // succeed before the runs are requested.
                    Assert.True(reader.GetPartitionInformation(ref partition));

                    // 1535 bytes need three 512-byte clusters. Without the chain they are 9, 10
                    // and 11, one run of 1536 bytes at 4096 + 1024 + 7 * 512 = 8704. With the
                    // chain, 9 gives 512 bytes at 8704, then 7 and 8 are adjacent and form one run
                    // of 1024 at 7680.
                    List<DataRunAttribute> dataRuns = reader.GetDataRuns(new exFATReader.EntrySet { FirstCluster = 9, DataLength = 3 * 512 - 1, NoFatChain = noFatChain });

                    Assert.Equal(runs, dataRuns.SelectMany(r => new[] { r.VCNOffset, r.ClusterLength }));
                }
            }
            finally
            {
                // The temporary image is removed even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
