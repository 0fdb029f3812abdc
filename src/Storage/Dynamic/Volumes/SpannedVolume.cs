/*
 * Turns the extents of a spanned dynamic volume into PartitionInfo entries, each tagged with the
 * volume's GUID and cleaned mount hint. Each extent's disk LBA is shifted by the private header's
 * public region start to give an absolute sector. One sector is read there through the reader to
 * detect the file system, and extents with an unknown type are dropped. Extents named for a
 * different disk than a SysStorageReader's device are also dropped. Kept entries are added only
 * when their start sector is not yet in the shared offset set. The ref PartitionInfo is left
 * holding the last entry built.
 */
using PrinoVex.IO;

using System;
using System.Collections.Generic;
using System.Linq;

using TORTEZA.FileSystemItems;
using Storage.Dynamic.Blocks;
using Storage.Dynamic.Database.Records;
using Storage.Dynamic.GPT;
using Storage.Dynamic.Volumes;
namespace Storage.Dynamic.Volumes
{
  internal class SpannedVolume
  {
    /// <summary>
    /// Get the information about the spanned volume
    /// </summary>

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
   public static void GetSpannedVolume(ComponentRecord componentRecord, VolumeRecord volumeRecord, List<ExtentRecord> extentRecords, List<DiskRecord> diskRecords,
                                     PrivateHeader privateHeader, ref PartitionInfo PartitionInfo, ref HashSet<long> _partitionOffsets,
                                     ref List<PartitionInfo> partitionTable, ISysReader sysStorageReaderInstance)
    {
      // Every entry gets the volume's size, the sum of its extents.
      long TotalSpace = extentRecords.Sum(extent => (long)extent.SizeLBA) * 512;
      foreach (ExtentRecord extentRecord in extentRecords)
      {
        PartitionInfo = new PartitionInfo();
        PartitionInfo.PartitionGUID = volumeRecord.VolumeGuid.ToString();
        PartitionInfo.PartitionID = new PartitionId();
        PartitionInfo.PartitionLabel = volumeRecord.MountHint;
        PartitionInfo.PartitionLabel = PartitionInfo.PartitionLabel.Replace("\0", string.Empty);
        DiskRecord diskRecord = DiskRecord.FindDiskByDiskID(extentRecord.DiskId, diskRecords);
        long RelativeOffset = (long)extentRecord.DiskOffsetLBA;
        long publicRegionStartLBA = (long)privateHeader.PublicRegionStartLBA;
        // The multiply and divide by 512 cancel, so the sector is the public region start plus the
        // extent's LBA; a start of 2048 and an offset of 100 give sector 2148 and a byte offset of
        // 1,099,776.
        long Sector = publicRegionStartLBA + (RelativeOffset * 512) / 512;
        if (PartitionInfo.OffsetInSectors == 0)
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
            // Names like "Disk1-01" give the one-based disk number between "Disk" and the
            // dash; a name of "Disk1" alone (length 5) is skipped.
            if (extentRecord.Name.StartsWith("Disk") && extentRecord.Name.Length > 5)
            {
              // A name with no dash makes IndexOf return -1, so Substring throws; that, and a
              // non-numeric part, are swallowed by the empty catch, and the entry is then kept.
              int deviceNumber = int.Parse(extentRecord.Name.Substring(4, extentRecord.Name.IndexOf('-') - 4));
              deviceNumber--;
              if (sysStorageReaderInstance is SysStorageReader)
              {
                if ((sysStorageReaderInstance as SysStorageReader).storageDeviceNumber.DeviceNumber != deviceNumber)
                  continue;
              }
            }
          }
          catch (Exception)
          {
          }


          // A start sector already in the shared set is not added again, and the set is updated
          // even when partitionTable is null, so later calls still see the sector as taken.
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
