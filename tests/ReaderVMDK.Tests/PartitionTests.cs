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
    }
}
