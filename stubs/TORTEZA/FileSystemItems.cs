// Stand-in for the host framework's TORTEZA.FileSystemItems (the recovery program's item model),
// which is not available. Plain data types as the plug-in uses them; no logic beyond
// constructors that fill their fields and FolderID.ReaderID, which is its partition's reader id.
using System;
using System.Collections.Generic;

namespace TORTEZA.FileSystemItems
{
    /// <summary>File-system type of a partition; the values are MBR partition-type bytes.</summary>
    public enum FileSystemType
    {
        Unknown = -1,
        UnAllocated = 0x00,
        FAT16 = 0x04,
        FAT = 0x04,
        FAT16B = 0x04,
        Extended = 0x05,
        Extended_CHS = 0x05,
        NTFS = 0x07,
        exFAT = 0x07,
        EXFAT = 0x07,
        FAT32 = 0x0B,
        BigFat_EBD = 0x0B,
        ExtendFAT = 0x0C,
        FAT16_2 = 0x0E,
        ExtendedLBA = 0x0F,
        Extended_LBA = 0x0F,
        SCSIExtended = 0x0F,
        DynamicMBR = 0x42,
        DynamicDisk = 0x42,
        Default = 0x100,
        RecoveredNTFS_FAT = 0x101,
        DataCarving = 0x102
    }

    public enum SysFolderType { DEFAULT }

    public enum ScanType { QuickScan, FullScan }

    public class PartitionId
    {
        public string ReaderId;
        public long PartitionIdOrOffset;

        public PartitionId() { }

        public PartitionId(string readerId, string partitionIdOrOffset)
        {
            ReaderId = readerId;
            PartitionIdOrOffset = long.Parse(partitionIdOrOffset);
        }
    }

    public class PartitionInfo
    {
        public PartitionId PartitionID;
        public FileSystemType FileSystemType;
        public string PartitionLabel;
        public string PartitionLabelWMI;
        public string PartitionLetter;
        public string PartitionGUID;
        public long Offset;
        public long OffsetInSectors;
        public long TotalSpace;
        public long TotalSpace_KB;
        public long TotalSpace_MB;
        public long TotalSpace_GB;
        public byte[] BootSector;
        public long BytesPerSectors;
        public long SectorsPerCluster;
        public long BytesPerCluster;
        public byte Heads;
        public byte Sectors;
        public byte Cylinders;
        public uint DiskSignature;
        public object Header;
        public string DeviceID;
        public string DeviceMediaType;
        public string DeviceModel;
        public ulong DeviceSize;
    }

    public class FolderID
    {
        public PartitionId PartitionID;
        public long FolderNodeNumber;

        /// <summary>The reader id of the folder's partition: ids read from the database set only that.</summary>
        public string ReaderID { get { return PartitionID?.ReaderId; } }

        public FolderID() { }

        public FolderID(string readerId, string partitionIdOrOffset, string folderNodeNumber)
        {
            PartitionID = new PartitionId(readerId, partitionIdOrOffset);
            FolderNodeNumber = long.Parse(folderNodeNumber);
        }
    }

    public class FileID
    {
        public long FileNodeNumber;
        public FolderID ParentFolderID;
    }

    public class SysFolder
    {
        public FolderID FolderID;
        public long ParentFolderID;
        public string Name;
        public string ShortName;
        public string FolderPath;
        public int Attributes;
        public bool Deleted;
        public bool ContainItems;
        public DateTime Created;
        public DateTime Modified;
        public DateTime LastAccess;
        public SysFolderType FolderType;
        public Dictionary<long, string> PathSequence;
    }

    public class SysFile
    {
        public FileID FileID;
        public string Name;
        public string ShortName;
        public string FolderPath;
        public List<string> FilePath;
        public string SavedFilePath;
        public int Attributes;
        public bool Deleted;
        public DateTime Created;
        public DateTime Modified;
        public DateTime LastAccess;
        public long ActualSize;
        public long SizeOnDisk;
        public bool IsDataResident;
        public object ReaderStream;
        public object VMReaderStream;
    }

    public class DataRunAttribute
    {
        public enum Operation { None, Add, Subtract }

        public long Index;
        public long LogicalVCNOffsetInCluster;
        public long VCNOffset;
        public long LogicalClusterLength;
        public long ClusterLength;
        public long PreviousIndex;
        public long NextIndex;
        public Operation OffsetRealtiveToPreviousOperation;
    }

    public class FSReaderScanParams
    {
        public PartitionInfo CurrentPartitionInfoToScan;
        public ScanType ScanType;
    }
}
