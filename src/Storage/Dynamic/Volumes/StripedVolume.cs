/*
 * Builds PartitionInfo entries for a striped dynamic volume, one per extent that matches the given
 * component record's id. Each extent's LBA is offset by the private header's public region start
 * to give an absolute sector. The boot sector read there decides the file system, and unknown
 * types are skipped. With a SysStorageReader, extents whose name points at another disk are
 * skipped as well. Survivors are added to the partition table only when their start sector is new
 * to the shared offset set, and the ref PartitionInfo keeps the last entry made.
 */
using PrinoVex.IO;

using System;
using System.Collections.Generic;
using System.Linq;

using TORTEZA.FileSystemItems;
using Storage.Dynamic.Blocks;
using Storage.Dynamic.Database.Records;
using Storage.Dynamic.GPT;
namespace Storage.Dynamic.Volumes
{
  internal class StripedVolume
  {
    /// <summary>
    /// Get the partition structure for a striped volume
    /// </summary>

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
   public static void GetStripedVolume(ComponentRecord componentRecord, VolumeRecord volumeRecord, List<ExtentRecord> extentRecords, List<DiskRecord> diskRecords,
                                     PrivateHeader privateHeader, ref PartitionInfo PartitionInfo, ref HashSet<long> _partitionOffsets,
                                     ref List<PartitionInfo> partitionTable, ISysReader sysStorageReaderInstance)
    {
      long TotalSpace = 0;
      // Extents are narrowed by the component record's id, and both the total size and the loop
      // below use only this subset of extentRecords.
      List<ExtentRecord> relevantExtentRecords = ComponentRecord.FindExtentsByComponentID(componentRecord.Id, extentRecords);
      // Every entry gets the volume's size, the sum of its extents.
      TotalSpace = relevantExtentRecords.Sum(extent => (long)extent.SizeLBA) * 512;
      foreach (ExtentRecord extentRecord in relevantExtentRecords)
      {
        PartitionInfo = new PartitionInfo();
        PartitionInfo.PartitionGUID = volumeRecord.VolumeGuid.ToString();
        PartitionInfo.PartitionID = new PartitionId();
        PartitionInfo.PartitionLabel = volumeRecord.MountHint;
        PartitionInfo.PartitionLabel = PartitionInfo.PartitionLabel.Replace("\0", string.Empty);
        DiskRecord diskRecord = DiskRecord.FindDiskByDiskID(extentRecord.DiskId, diskRecords);
        long RelativeOffset = (long)extentRecord.DiskOffsetLBA;
        long publicRegionStartLBA = (long)privateHeader.PublicRegionStartLBA;
        // The factors of 512 cancel, leaving public region start plus extent LBA; a start of 63
        // and an LBA of 1000 give sector 1063 and a byte offset of 544,256.
        long Sector = publicRegionStartLBA + (RelativeOffset * 512) / 512;
        PartitionInfo.OffsetInSectors = Sector;
        PartitionInfo.TotalSpace = TotalSpace;
        PartitionInfo.Offset = PartitionInfo.OffsetInSectors * 512;
        PartitionInfo.PartitionID.PartitionIdOrOffset = PartitionInfo.Offset;
        PartitionInfo.BootSector = sysStorageReaderInstance.ReadSectors(PartitionInfo.OffsetInSectors, 1);
        PartitionInfo.FileSystemType = (FileSystemType)GptDynamicReader.ObtainFileSystemTypeFromSignature(PartitionInfo.BootSector);
        if (!(PartitionInfo.FileSystemType == FileSystemType.Unknown))
        {
          try
          {
            if (extentRecord.Name.StartsWith("Disk") && extentRecord.Name.Length > 5)
            {
              // The number between "Disk" and the dash gives the disk; it is made zero-based to
              // compare with the reader's device number.
              int deviceNumber = int.Parse(extentRecord.Name.Substring(4, extentRecord.Name.IndexOf('-') - 4));
              deviceNumber--;
              if (sysStorageReaderInstance is SysStorageReader)
              {
                // The disk number is checked only for a SysStorageReader; a mismatch skips the
                // extent before it reaches the offset set, while other reader types keep every
                // extent with a known file system.
                if ((sysStorageReaderInstance as SysStorageReader).storageDeviceNumber.DeviceNumber != deviceNumber)
                  continue;
              }
            }
          }
          catch (Exception)
          {
          }

          // Start sectors act as the dedupe key, so a second extent at an already recorded sector
          // is dropped; the set is filled even when partitionTable is null.
          if (!_partitionOffsets.Contains(PartitionInfo.OffsetInSectors))
          {
            _partitionOffsets.Add(PartitionInfo.OffsetInSectors);
            if (partitionTable != null)
              partitionTable.Add(PartitionInfo);
          }
        }
      }
    }
  }
}
