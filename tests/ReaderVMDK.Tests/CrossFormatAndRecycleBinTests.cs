using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PrinoVex.Storage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    /// <summary>
    /// NTFS files left under a FAT32 volume made over them (cross-format) and recycle-bin
    /// names, through VMDKReader as a host does (tests/images/recycle.sh); then the $I/$R
    /// pairing rule.
    /// </summary>
    [Collection("images")]
    public class CrossFormatAndRecycleBinTests
    {
        private const string Sid = "S-1-5-21-3623811015-3361044348-30300820-1013";
        private readonly string _folder;

        public CrossFormatAndRecycleBinTests(Images images)
        {
            _folder = images.Folder("recycle");
        }

        private static PartitionInfo Scan(Host host, int index, ScanType scanType)
        {
            PartitionInfo partition = host.Reader.GetPartitions()[index];
            Assert.True(host.Reader.Scan(new FSReaderScanParams { CurrentPartitionInfoToScan = partition, ScanType = scanType }));
            return partition;
        }

        private byte[] Source(string path)
        {
            return File.ReadAllBytes(Path.Combine(_folder, "files", path.Replace('\\', '/')));
        }

        [Fact]
        public void FullScanOfFat32MadeOverNtfsAlsoRaisesTheOldNtfsFiles()
        {
            using (Host host = new Host(_folder))
            {
                PartitionInfo partition = Scan(host, 1, ScanType.FullScan);
                string volume = @"\NEWFAT(" + partition.PartitionLetter + @")\Partition(";
                Assert.Contains(host.Files, f => f.FolderPath == volume + @"FAT32)\keep.txt");

                // Raised by the NTFS reader over the same partition, under the FAT reader's id
                // reversed, and read from the clusters the FAT32 volume left alone.
                string ntfsReaderId = new string(partition.PartitionID.ReaderId.Reverse().ToArray());
                foreach (string path in new[] { "top.txt", @"docs\report.txt", @"docs\sub\big.txt" })
                {
                    SysFile file = host.Files.Single(f => f.FolderPath == volume + @"NTFS)\" + path);
                    Assert.Equal(ntfsReaderId, file.FileID.ParentFolderID.PartitionID.ReaderId);
                    Assert.Equal(Source(path), host.ReadAll(file));
                }

                // Outside database mode the NTFS reader lists the old root folder itself.
                SysFolder root = host.Folders.Single(f => f.FolderPath == volume + "NTFS)");
                host.Files.Clear();
                ConfigurationSettings.IsDataBaseMode = false;
                try
                {
                    host.Reader.GetFolderFiles(root.FolderID, root.FolderPath);
                }
                finally
                {
                    ConfigurationSettings.IsDataBaseMode = true;
                }
                Assert.Equal(new[] { "top.txt" }, host.Files.Select(f => f.Name));
            }
        }

        [Theory]
        [InlineData(0, "NTFS")]
        [InlineData(1, "FAT32")]
        public void QuickScanGivesRecycledItemsTheirOriginalNamesAndPaths(int index, string fileSystem)
        {
            using (Host host = new Host(_folder))
            {
                PartitionInfo partition = Scan(host, index, ScanType.QuickScan);
                string bin = @"\" + partition.PartitionLabel + "(" + partition.PartitionLetter + @")\Partition(" + fileSystem + @")\$RECYCLE.BIN\" + Sid;

                // report.txt from a $I of version 2, Projects (a folder, its children following)
                // from one of version 1; $RLONE00.txt has no $I; the $I files are not raised.
                Assert.Equal(new[] { bin, bin + @"\Projects", bin + @"\Projects\inner" }, host.Folders.Select(f => f.FolderPath).Where(p => p.StartsWith(bin)).OrderBy(p => p, StringComparer.Ordinal));
                Assert.Equal(new[] { @"\$RLONE00.txt", @"\Projects\inner\deep.txt", @"\Projects\notes.txt", @"\report.txt" }.Select(p => bin + p), host.Files.Select(f => f.FolderPath).Where(p => p.StartsWith(bin)).OrderBy(p => p, StringComparer.Ordinal));
                string source = @"bin\$RECYCLE.BIN\" + Sid;
                Assert.Equal(Source(source + @"\$RABC123.txt"), host.ReadAll(host.Files.Single(f => f.Name == "report.txt")));
                Assert.Equal(Source(source + @"\$RXYZ789\inner\deep.txt"), host.ReadAll(host.Files.Single(f => f.Name == "deep.txt")));

                // The database holds the new names and no $I file.
                SysFolder sidFolder = host.Folders.Single(f => f.FolderPath == bin);
                host.Files.Clear();
                host.Reader.GetFolderFiles(sidFolder.FolderID, sidFolder.FolderPath);
                Assert.Equal(new[] { "$RLONE00.txt", "report.txt" }, host.Files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Theory]
        [InlineData("$RABC123.txt", "$IABC123.txt", true)]
        [InlineData("$rabc123.TXT", "$IABC123.txt", true)]
        [InlineData("$RABC124.txt", "$IABC123.txt", false)]
        public void IAndRPairOnTheLettersAfterTheFirstTwoIgnoringCase(string rName, string iName, bool paired)
        {
            using (Host host = new Host(_folder))
            {
                MethodInfo isEqual = typeof(VMDKReader).GetMethod("IsEqual", BindingFlags.NonPublic | BindingFlags.Instance);
                Assert.Equal(paired, isEqual.Invoke(host.Reader, new object[] { rName, iName }));
            }
        }
    }
}
