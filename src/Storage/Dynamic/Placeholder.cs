// Placeholder: the dynamic-disk issue replaces this file with the LDM reader.
using System;
using System.Collections.Generic;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using Storage.Dynamic.Blocks;
using Storage.Dynamic.Database.Records;

namespace Storage.Dynamic.Blocks
{
    internal class PrivateHeader { public ulong PublicRegionStartLBA; }
    internal class TocBlock { }
    internal class VolumeManagerDatabaseHeader { }
    internal class DynamicHeadersReading
    {
        public PrivateHeader PrivateHeaderReading(ISysReader reader, PrivateHeader previous) { throw new NotImplementedException(); }
        public TocBlock TOCBlockReading(ISysReader reader, PrivateHeader privateHeader) { throw new NotImplementedException(); }
        public VolumeManagerDatabaseHeader VolumeManagerDatabaseHeaderReading(ISysReader reader, PrivateHeader privateHeader, TocBlock tocBlock) { throw new NotImplementedException(); }
        public List<DatabasesRecord> DatabaseRecordReading(ISysReader reader, PrivateHeader privateHeader, TocBlock tocBlock, VolumeManagerDatabaseHeader header) { throw new NotImplementedException(); }
    }
}

namespace Storage.Dynamic.Database
{
    internal class VolumeManagerDatabase
    {
        public static List<ComponentRecord> FindComponentsByVolumeID(ulong volumeId, List<ComponentRecord> componentRecords) { throw new NotImplementedException(); }
    }
}

namespace Storage.Dynamic.Database.Records
{
    internal enum RecordType { Volume, Component, Partition, Disk, DiskGroup, Extent = Partition }
    internal enum ExtentLayoutName { Stripe = 1, Concatenated = 2, RAID5 = 3 }
    internal class DatabasesRecord { public RecordType RecordType; }
    internal class VolumeRecord : DatabasesRecord { public ulong Id; public Guid VolumeGuid; public string MountHint; }
    internal class ComponentRecord : DatabasesRecord
    {
        public ulong Id; public ExtentLayoutName ExtentLayout; public uint NumberOfExtents;
        public static List<ExtentRecord> FindExtentsByComponentID(ulong componentId, List<ExtentRecord> extentRecords) { throw new NotImplementedException(); }
    }
    internal class ExtentRecord : DatabasesRecord { public ulong DiskId; public ulong DiskOffsetLBA; public ulong SizeLBA; public string Name; }
    internal class DiskRecord : DatabasesRecord
    {
        public static DiskRecord FindDiskByDiskID(ulong diskId, List<DiskRecord> diskRecords) { throw new NotImplementedException(); }
    }
}

namespace Storage.Dynamic.GPT
{
    internal class GptDynamicReader
    {
        public static bool IsDynamicGPT(List<PartitionInfo> entries) { throw new NotImplementedException(); }
        public static int ObtainFileSystemTypeFromSignature(byte[] bootSector) { throw new NotImplementedException(); }
    }
}

namespace Storage.Dynamic.Volumes
{
    internal class SimpleVolume
    {
        public static void GetSimpleVolume(ComponentRecord componentRecord, VolumeRecord volumeRecord, List<ExtentRecord> extentRecords, List<DiskRecord> DiskReordList,
                                     PrivateHeader privateHeader, ref PartitionInfo PartitionInfo, ref HashSet<long> _partitionOffsets,
                                     ref List<PartitionInfo> partitionTable, ISysReader sysStorageReaderInstance) { throw new NotImplementedException(); }
    }
}
