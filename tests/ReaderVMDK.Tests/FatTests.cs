/*
 * Checks FAT reading at two levels. Scans of the "fat-flat" image (FAT16 at index 0, FAT32 at
 * index 1) are compared against its source folders. Other tests list one folder's files from the
 * scan database or straight from disk, and run a full scan of a reformatted FAT32 volume whose old
 * subfolders surface under an orphan folder. FATReaderBase's helpers are tested for following
 * chains, choosing clusters for deleted files, assembling long names and forming short names. Fat
 * and LongNameEntries build the on-disk bytes these helpers read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PrinoVex.Storage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    [Collection("images")]
    public class FatTests
    {
        private readonly Images _images;

        public FatTests(Images images)
        {
            _images = images;
        }

        /// <summary>Scans one partition as the host does; gives the path prefix of its items.</summary>
        private static string Scan(Host host, int index, ScanType scanType)
        {
            PartitionInfo partition = host.Reader.GetPartitions()[index];
            Assert.True(host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = partition, ScanType = scanType }));
            // Any type but FAT16_2 is named FAT32 here, so this prefix fits only these images. For
            // example, it gives \label(letter)\Partition(FAT16).
            string fileSystem = partition.FileSystemType == FileSystemType.FAT16_2 ? "FAT16" : "FAT32";
            return @"\" + partition.PartitionLabel + "(" + partition.PartitionLetter + @")\Partition(" + fileSystem + ")";
        }

        private static IEnumerable<string> SourceFiles(string source)
        {
            // Relative paths get backslashes so they match the reader's paths on any platform.
            return Directory.GetFiles(source, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(source, f).Replace('/', '\\'));
        }

        [Theory]
        [InlineData(0, "fat16")]
        [InlineData(1, "fat32")]
        public void QuickScanRaisesEveryFolderAndFileWithItsPathAndFlagsTheDeleted(int index, string volume)
        {
            using (Host host = new Host(_images.Folder("fat-flat")))
            {
                string prefix = Scan(host, index, ScanType.QuickScan);

                // The empty entry stands for the partition folder itself.
                string[] folders = { "", @"\Docs", @"\Docs\Nested Folder", @"\Pictures" };
                // Both sides are sorted, so the order of the raise events is not checked.
                Assert.Equal(folders.Select(f => prefix + f).OrderBy(p => p), host.Folders.Select(f => f.FolderPath).OrderBy(p => p));
                // gap.bin, deleted under Docs, lost the first letter of its short name.
                IEnumerable<string> files = SourceFiles(Path.Combine(_images.Folder("fat-flat"), "source", volume)).Append(@"Docs\_ap.bin");
                Assert.Equal(files.Select(f => prefix + @"\" + f).OrderBy(p => p), host.Files.Select(f => f.FolderPath).OrderBy(p => p));
                Assert.Equal(new[] { "_ap.bin", "Deleted File.bin" }, host.Files.Where(f => f.Deleted).Select(f => f.Name).OrderBy(n => n));
            }
        }

        [Theory]
        [InlineData(0, "fat16")]
        [InlineData(1, "fat32")]
        public void SavedFilesEqualTheirSourcesDeletedOneIncluded(int index, string volume)
        {
            using (Host host = new Host(_images.Folder("fat-flat")))
            {
                string prefix = Scan(host, index, ScanType.QuickScan);

                string source = Path.Combine(_images.Folder("fat-flat"), "source", volume);
                // Every source file, the deleted one among them, must read back byte for byte.
                foreach (string relative in SourceFiles(source))
                {
                    SysFile file = host.Files.Single(f => f.FolderPath == prefix + @"\" + relative);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(source, relative.Replace('\\', Path.DirectorySeparatorChar))), host.ReadAll(file));
                }
            }
        }

        [Fact]
        public void GetFolderFilesListsTheFolderFilesFromTheDatabase()
        {
            using (Host host = new Host(_images.Folder("fat-flat")))
            {
                string prefix = Scan(host, 1, ScanType.QuickScan);
                SysFolder docs = host.Folders.Single(f => f.FolderPath == prefix + @"\Docs");
                // Files raised by the scan are cleared, so only what GetFolderFiles raises is
                // checked.
                host.Files.Clear();

                Assert.True(host.Reader.GetFolderFiles(docs.FolderID, docs.FolderPath));

                // Only direct children are expected. The file under Docs\Nested Folder must not
                // appear.
                Assert.Equal(new[] { "_ap.bin", "readme.md" }, host.Files.Select(f => f.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void DiskModeListsTheRootFolderARescanRaised()
        {
            using (Host host = new Host(_images.Folder("fat-flat")))
            {
                FSReaderScanParams scan = new FSReaderScanParams { CurrentPartitionInfoToScan = host.Reader.GetPartitions()[0], ScanType = ScanType.QuickScan };
                // The second scan runs after Folders is cleared, so the root looked up below is
                // one that the rescan raised.
                host.Reader.Scan(scan);
                host.Folders.Clear();
                host.Reader.Scan(scan);
                SysFolder root = host.Folders.Single(f => f.FolderID.FolderNodeNumber == 5);
                host.Files.Clear();

                // IsDataBaseMode is a static setting shared by every test. It is restored in
                // finally so a failure here cannot leave other tests in disk mode.
                bool setting = ConfigurationSettings.IsDataBaseMode;
                ConfigurationSettings.IsDataBaseMode = false;
                try
                {
                    host.Reader.GetFolderFiles(root.FolderID, root.FolderPath);
                }
                finally
                {
                    ConfigurationSettings.IsDataBaseMode = setting;
                }

                // The ordinal sort puts upper-case names before lower-case ones, so "Deleted
                // File.bin" comes before "empty.dat".
                Assert.Equal(new[] { "A Long File Name With Spaces.bin", "Deleted File.bin", "empty.dat", "fragmented.bin", "small.txt" }, host.Files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void FullScanOfReformattedVolumeFindsTheSubfoldersFilesUnderOrphanFolder()
        {
            using (Host host = new Host(_images.Folder("fat32-reformatted")))
            {
                // A full scan is needed here, because the reformatted root no longer leads to the
                // old folders.
                string orphan = Scan(host, 0, ScanType.FullScan) + @"\Orphan-Folder\";

                string source = Path.Combine(_images.Folder("fat32-reformatted"), "source");
                // The old root's entries are gone: Docs and Pictures are named by their clusters.
                foreach (string[] found in new[] { new[] { @"Folder3\Nested Folder\deep file.txt", @"Docs\Nested Folder\deep file.txt" },
                    new[] { @"Folder3\readme.md", @"Docs\readme.md" }, new[] { @"Folder5\Holiday Photo 2024.jpeg", @"Pictures\Holiday Photo 2024.jpeg" } })
                {
                    // Each pair is the path found under the orphan folder and the source file it
                    // must equal.
                    SysFile file = host.Files.Single(f => f.FolderPath == orphan + found[0]);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(source, found[1].Replace('\\', Path.DirectorySeparatorChar))), host.ReadAll(file));
                }
            }
        }

        /// <summary>A FAT of the given width: entry n holds entries[n].</summary>
        private static byte[] Fat(int bits, params long[] entries)
        {
            // Two spare bytes let the 12-bit case read a ushort at the last entry's position
            // without running off the end.
            byte[] fat = new byte[entries.Length * 4 + 2];
            for (int n = 0; n < entries.Length; n++)
            {
                if (bits == 12)
                {
                    // FAT12 entries take 1.5 bytes. Even entries fill the low 12 bits of the word
                    // at n + n/2 and odd entries the high 12 bits, keeping the neighbour's nibble.
                    // For example, entry 3 is shifted left by 4 into the word at byte 4.
                    int position = n + n / 2;
                    int value = BitConverter.ToUInt16(fat, position);
                    value = n % 2 == 0 ? (value & 0xF000) | (int)entries[n] : (value & 0x000F) | (int)(entries[n] << 4);
                    BitConverter.GetBytes((ushort)value).CopyTo(fat, position);
                }
                else if (bits == 16)
                    BitConverter.GetBytes((ushort)entries[n]).CopyTo(fat, n * 2);
                else
                    BitConverter.GetBytes((uint)entries[n]).CopyTo(fat, n * 4);
            }
            return fat;
        }

        [Theory]
        [InlineData(12, 0xFF7, 0xFFF)]
        [InlineData(16, 0xFFF7, 0xFFF8)]
        [InlineData(32, 0x0FFFFFF7, 0xFFFFFFFF)]
        public void ChainsEndAtTheEndMarkAFreeOrABadCluster(int bits, long bad, long end)
        {
            // 2 -> 4 -> 3 -> end; 5 -> 6 -> free; 7 -> 8 -> bad. FAT32 ignores an entry's top 4 bits.
            long next4 = bits == 32 ? 0xF0000004 : 4;
            // Entries 0 and 1 are zero, so the table index equals the cluster number.
            byte[] fat = Fat(bits, 0, 0, next4, end, 3, 6, 0, 8, bad);

            Assert.Equal(new long[] { 2, 4, 3 }, FATReaderBase.FollowChain(fat, bits, 2, 100, 100));
            // Cluster 6 holds 0, a free cluster, so the chain stops after 6.
            Assert.Equal(new long[] { 5, 6 }, FATReaderBase.FollowChain(fat, bits, 5, 100, 100));
            // Cluster 8 points to the bad mark, so 8 is kept and the mark is not followed.
            Assert.Equal(new long[] { 7, 8 }, FATReaderBase.FollowChain(fat, bits, 7, 100, 100));
            // A file takes no more clusters than its size needs.
            Assert.Equal(new long[] { 2, 4 }, FATReaderBase.FileClusters(fat, bits, 2, 2, 100, false));
        }

        [Fact]
        public void DeletedOrUnchainedFilesTakeContiguousClustersFromTheirFirst()
        {
            // Cluster 2 chains to 5, and 5 holds the end mark; every other entry is free.
            byte[] fat = Fat(16, 0, 0, 5, 0, 0, 0xFFFF, 0, 0);

            // The chain ends after two clusters although three are asked for, and the result is
            // not padded.
            Assert.Equal(new long[] { 2, 5 }, FATReaderBase.FileClusters(fat, 16, 2, 3, 100, false));
            // With the last argument true, the FAT is ignored and clusters follow the first one.
            Assert.Equal(new long[] { 2, 3, 4 }, FATReaderBase.FileClusters(fat, 16, 2, 3, 100, true));
            // A formatted volume's FAT is empty: the first cluster is free.
            Assert.Equal(new long[] { 6, 7 }, FATReaderBase.FileClusters(fat, 16, 6, 2, 100, false));
            // Never past the last cluster (clusters 2 to 7 of 6).
            Assert.Equal(new long[] { 6, 7 }, FATReaderBase.FileClusters(fat, 16, 6, 5, 6, true));
        }

        /// <summary>The long-name entries of a name for a short name, in disk order (last part first).</summary>
        private static List<byte[]> LongNameEntries(string name, byte[] shortName)
        {
            int parts = (name.Length + 12) / 13;
            char[] chars = (name + "\0").PadRight(parts * 13, '\uFFFF').ToCharArray();
            List<byte[]> entries = new List<byte[]>();
            for (int part = parts; part >= 1; part--)
            {
                byte[] entry = new byte[32];
                // Bit 0x40 marks the last part, which is written first.
                entry[0] = (byte)(part | (part == parts ? 0x40 : 0));
                entry[11] = 0x0F;
                entry[13] = FATReaderBase.ShortNameChecksum(shortName);
                // The byte offsets of the 13 UTF-16 characters inside one long-name entry.
                int[] offsets = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
                for (int i = 0; i < 13; i++)
                    BitConverter.GetBytes((ushort)chars[(part - 1) * 13 + i]).CopyTo(entry, offsets[i]);
                entries.Add(entry);
            }
            return entries;
        }

        [Fact]
        public void LongNamesNeedTheirPartsInOrderAndTheShortNameChecksum()
        {
            byte[] shortEntry = new byte[32];
            Encoding.ASCII.GetBytes("ALONGF~1BIN").CopyTo(shortEntry, 0);
            List<byte[]> entries = LongNameEntries("A Long File Name With Spaces.bin", shortEntry.Take(11).ToArray());

            // firstByte is the short name's first byte, here 'A' as stored.
            Assert.Equal("A Long File Name With Spaces.bin", FATReaderBase.AssembleLongName(entries, shortEntry, out byte firstByte));
            Assert.Equal((byte)'A', firstByte);
            // Parts out of order, or of another short name, make no name.
            Assert.Null(FATReaderBase.AssembleLongName(new List<byte[]> { entries[1], entries[0], entries[2] }, shortEntry, out firstByte));
            // Changing the short name changes its checksum, which no longer matches the one stored
            // in the long-name entries.
            shortEntry[7] = (byte)'2';
            Assert.Null(FATReaderBase.AssembleLongName(entries, shortEntry, out firstByte));
        }

        [Fact]
        public void DeletedEntriesGetTheirFirstLetterBackFromTheLongNameChecksum()
        {
            byte[] shortEntry = new byte[32];
            Encoding.ASCII.GetBytes("DELETE~1BIN").CopyTo(shortEntry, 0);
            List<byte[]> entries = LongNameEntries("Deleted File.bin", shortEntry.Take(11).ToArray());
            // 0xE5 marks a deleted entry. It overwrites the short name's first letter and every
            // long-name entry's sequence byte.
            shortEntry[0] = 0xE5;
            foreach (byte[] entry in entries)
                entry[0] = 0xE5;

            Assert.Equal("Deleted File.bin", FATReaderBase.AssembleLongName(entries, shortEntry, out byte firstByte));
            // GetShortName puts firstByte where the 0xE5 was and adds the dot before the
            // extension.
            Assert.Equal("DELETE~1.BIN", FATReaderBase.GetShortName(shortEntry, firstByte));
            // Without long-name entries the first letter stays lost; the case flags still apply.
            shortEntry[12] = 0x18;
            Assert.Null(FATReaderBase.AssembleLongName(new List<byte[]>(), shortEntry, out firstByte));
            Assert.Equal("_elete~1.bin", FATReaderBase.GetShortName(shortEntry, firstByte));
        }
    }
}
