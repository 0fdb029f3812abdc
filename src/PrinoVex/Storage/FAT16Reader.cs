using System;
using System.IO;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    /// <summary>
    /// Reads a FAT16 volume (and a FAT12 one, whose table the shared base reads as well). Paths
    /// read \Label(Letter)\Partition(FAT16)\dir\name.
    /// </summary>
    internal class FAT16Reader : FATReaderBase
    {
        /// <summary>
        /// Folder of the CSV scan reports, ending with a separator.
        /// </summary>
        public static string AllCSVReportDirectoryPath = Path.Combine(AppContext.BaseDirectory, "Reports") + Path.DirectorySeparatorChar;

        public FAT16Reader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance)
        {
        }

        protected override string FileSystemName => "FAT16";
    }
}
