using PrinoVex.IO;

using System;
using System.Collections.Generic;

using TORTEZA.FileSystemItems;
using Storage.Dynamic.Blocks;
using Storage.Dynamic.Database.Records;
using Storage.Dynamic.GPT;
namespace Storage.Dynamic.Volumes
{
  /// <summary>
  /// Builds the partition entry of a simple volume: one concatenated component with one extent.
  /// </summary>
  internal class SimpleVolume
  {
    /// <summary>
    /// Get the partition structure for a simple volume
    /// </summary>

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
   public static void GetSimpleVolume(ComponentRecord componentRecord, VolumeRecord volumeRecord, List<ExtentRecord> extentRecords, List<DiskRecord> diskRecords,
                                     PrivateHeader privateHeader, ref PartitionInfo PartitionInfo, ref HashSet<long> _partitionOffsets,
                                     ref List<PartitionInfo> partitionTable, ISysReader sysStorageReaderInstance)
    {
      // The caller may pass every extent of the database, so only the component's own is used.
      List<ExtentRecord> relevantExtentRecords = ComponentRecord.FindExtentsByComponentID(componentRecord.Id, extentRecords);
      if (relevantExtentRecords.Count == 0)
        return;
      ExtentRecord extentRecord = relevantExtentRecords[0];
      PartitionInfo = new PartitionInfo();
      PartitionInfo.PartitionGUID = volumeRecord.VolumeGuid.ToString();
      PartitionInfo.PartitionID = new PartitionId();
      PartitionInfo.PartitionLabel = volumeRecord.MountHint.Replace("\0", string.Empty);
      // The extent's start counts from the public region, both in sectors.
      PartitionInfo.OffsetInSectors = (long)privateHeader.PublicRegionStartLBA + (long)extentRecord.DiskOffsetLBA;
      PartitionInfo.Offset = PartitionInfo.OffsetInSectors * 512;
      PartitionInfo.TotalSpace = (long)extentRecord.SizeLBA * 512;
      PartitionInfo.PartitionID.PartitionIdOrOffset = PartitionInfo.Offset;
      PartitionInfo.BootSector = sysStorageReaderInstance.ReadSectors(PartitionInfo.OffsetInSectors, 1);
      PartitionInfo.FileSystemType = (FileSystemType)GptDynamicReader.ObtainFileSystemTypeFromSignature(PartitionInfo.BootSector);
      if (PartitionInfo.FileSystemType == FileSystemType.Unknown)
        return;
      try
      {
        // "Disk1-01" names the one-based disk; an extent on another physical device is left out.
        if (extentRecord.Name.StartsWith("Disk") && extentRecord.Name.Length > 5 && sysStorageReaderInstance is SysStorageReader)
        {
          if ((sysStorageReaderInstance as SysStorageReader).storageDeviceNumber.DeviceNumber != int.Parse(extentRecord.Name.Substring(4, extentRecord.Name.IndexOf('-') - 4)) - 1)
            return;
        }
      }
      catch (Exception)
      {
      }
      if (!_partitionOffsets.Contains(PartitionInfo.OffsetInSectors))
      {
        _partitionOffsets.Add(PartitionInfo.OffsetInSectors);
        if (partitionTable != null)
          partitionTable.Add(PartitionInfo);
      }
    }
  }
}
