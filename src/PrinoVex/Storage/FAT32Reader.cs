/*
 * Provides a FAT32 volume reader that adds nothing to FATReaderBase except the file-system name it
 * reports.
 */
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    /// <summary>
    /// Reads a FAT32 volume. Paths read \Label(Letter)\Partition(FAT32)\dir\name.
    /// </summary>
    internal class FAT32Reader : FATReaderBase
    {
        public FAT32Reader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance)
        {
        }

        /// <summary>
        /// This is the only member that differs from FATReaderBase, and it gives the volume type
        /// name.
        /// </summary>
        protected override string FileSystemName => "FAT32";
    }
}
