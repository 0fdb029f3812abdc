using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Storage.Dynamic.MBR;
using TORTEZA.FileSystemItems;

namespace Storage.Dynamic.GPT
{
    /// <summary>
    /// Dynamic (LDM) disks with a GUID partition table.
    /// </summary>
    internal class GptDynamicReader
    {
        /// <summary>
        /// Partition type GUIDs of the LDM metadata and the LDM data partitions.
        /// </summary>
        private static readonly Guid[] LdmPartitionTypes =
        {
            new Guid("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3"),
            new Guid("AF9B60A0-1431-4F62-BC68-3311714A69AD")
        };

        /// <summary>
        /// True when an entry's type GUID (its PartitionGUID text) is that of an LDM metadata or
        /// LDM data partition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDynamicGPT(List<PartitionInfo> gptEntries)
        {
            return gptEntries.Any(entry => Guid.TryParse(entry.PartitionGUID, out Guid type) && LdmPartitionTypes.Contains(type));
        }

        /// <summary>
        /// 7 for NTFS and exFAT, 4 for FAT16, 0xb for FAT32, -1 for none: the MBR dynamic reader's
        /// signature tests.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ObtainFileSystemTypeFromSignature(byte[] bootSector)
        {
            return MBRDynamicReader.ObtainFileSystemTypeFromSignature(bootSector);
        }
    }
}
