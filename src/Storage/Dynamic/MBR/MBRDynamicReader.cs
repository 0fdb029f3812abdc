/*
 * Builds a partition list from dynamic-disk metadata, and identifies file systems from boot-sector
 * bytes. Each getDynamicPartition overload reads four things in order: the private header, the
 * table-of-contents block, the volume manager database header, and then the database records. Each
 * read needs the results of the reads before it. The records are split by type into volumes,
 * disks, components and extents. Each volume with at least one component is handed to GetVolume,
 * which forwards only single-extent concatenated layouts to SimpleVolume.GetSimpleVolume. The
 * partition table and an offset set are shared by ref across all volumes of one call, so entries
 * build up in a single list.
 */
using TORTEZA.FileSystemItems;
using PrinoVex.IO;
using Storage.Dynamic.Blocks;
using Storage.Dynamic.Database;
using Storage.Dynamic.Database.Records;
using Storage.Dynamic.Volumes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Storage.Dynamic.MBR
{
    /// <summary>
    /// Holds only static members and keeps no instance state, so every call works solely from the
    /// arguments it is given.
    /// </summary>
    class MBRDynamicReader
    {
        /// <summary>
        /// Check whether the partition type is 0x42 or not
        /// </summary>
        /// <param name="partitionEntries"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsDynamicMBR(List<PartitionInfo> partitionEntries)
        {
            // Only the first entry is examined. An empty list makes this index throw
            // ArgumentOutOfRangeException, so callers must pass at least one entry.
            if (partitionEntries[0].FileSystemType == FileSystemType.DynamicMBR)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty list when the database records come back null. Otherwise it returns the
        /// entries added for the volumes handled before the loop ends or an exception stops it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<PartitionInfo> getDynamicPartition(SysStorageReader sysStorageReaderInstance)
        {
            List<PartitionInfo> partitionTable = new List<PartitionInfo>();

            DynamicHeadersReading headersReading = null;
            PrivateHeader privateHeader = null;
            TocBlock tocBlock = null;
            VolumeManagerDatabaseHeader VMDBHeader = null;
            List<DatabasesRecord> databaseRecords = null;

            List<VolumeRecord> volumeRecords = null;
            List<DiskRecord> diskRecords = null;
            List<ComponentRecord> componentRecords = null;
            List<ExtentRecord> extentRecords = null;
            HashSet<long> _partitionOffsets = null;
            // Any exception from the header reads, the casts or volume handling is swallowed by
            // the catch below. The method then returns whatever partitionTable held at that point
            // instead of failing.
            try
            {
                headersReading = new DynamicHeadersReading();

                // The private header is read first, with a null second argument. Each later read
                // takes the headers produced before it, so this order cannot be rearranged.
                privateHeader = headersReading.PrivateHeaderReading(sysStorageReaderInstance, null);
                tocBlock = headersReading.TOCBlockReading(sysStorageReaderInstance, privateHeader);
                VMDBHeader = headersReading.VolumeManagerDatabaseHeaderReading(sysStorageReaderInstance, privateHeader, tocBlock);
                databaseRecords = headersReading.DatabaseRecordReading(sysStorageReaderInstance, privateHeader, tocBlock, VMDBHeader);
                // A null record list ends the method early with the empty table created above.
                if (null == databaseRecords)
                    return partitionTable;
                // Each cast relies on RecordType matching the record's concrete type. A mismatch
                // throws InvalidCastException, which the catch turns into an early return.
                volumeRecords = databaseRecords.Where(item => item.RecordType == RecordType.Volume).Select(a => (VolumeRecord)a).ToList();
                diskRecords = databaseRecords.Where(item => item.RecordType == RecordType.Disk).Select(a => (DiskRecord)a).ToList();
                componentRecords = databaseRecords.Where(item => item.RecordType == RecordType.Component).Select(a => (ComponentRecord)a).ToList();
                extentRecords = databaseRecords.Where(item => item.RecordType == RecordType.Extent).Select(a => (ExtentRecord)a).ToList();

                
                // One set serves every volume of this call, so whatever GetVolume adds for one
                // volume is still present when the next volume is handled.
                _partitionOffsets = new HashSet<long>();

                foreach (var volumeRecord in volumeRecords)
                {
                    // Reset for each volume so a value filled in for an earlier volume is not
                    // carried into the next GetVolume call.
                    PartitionInfo partitionInfo = null;

                    List<ComponentRecord> componentRecordsRelatedToVolume = VolumeManagerDatabase.FindComponentsByVolumeID(volumeRecord.Id, componentRecords);
                    // A volume without components has nothing to list; the volumes after it are
                    // still read.
                    if (componentRecordsRelatedToVolume.Count == 0)
                        continue;
                    // With exactly one component, only the extents found for that component's Id
                    // are passed on. For example, a component with Id 5 receives just the extents
                    // matched to Id 5.
                    if (componentRecordsRelatedToVolume.Count == 1)
                    {
                        var componentRecord = componentRecordsRelatedToVolume[0];
                        var extentRecordsForFirstComponent = ComponentRecord.FindExtentsByComponentID(componentRecord.Id, extentRecords);
                        GetVolume(volumeRecord, componentRecord, extentRecordsForFirstComponent, diskRecords, privateHeader, ref partitionInfo, ref _partitionOffsets, ref partitionTable, sysStorageReaderInstance);
                    }
                    else
                    {
                        //It is for Spanned volume
                        var componentRecord = componentRecordsRelatedToVolume[0];
                        // With more than one component, only the first component is used and it
                        // gets the full extent list.
                        GetVolume(volumeRecord, componentRecord, extentRecords, diskRecords, privateHeader, ref partitionInfo, ref _partitionOffsets, ref partitionTable, sysStorageReaderInstance);
                    }
                }
            }
            catch (Exception)
            {

            }
            // Reached both after the loop finishes and after a swallowed exception.
            return partitionTable;
        }

        /// <summary>
        /// Repeats the SysStorageReader overload step for step, using a SysReader. Both hand their
        /// reader to GetVolume as an ISysReader, so a change to one overload's logic needs the same
        /// change in the other.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<PartitionInfo> getDynamicPartition(SysReader sysStorageReaderInstance)
        {
            List<PartitionInfo> partitionTable = new List<PartitionInfo>();

            DynamicHeadersReading headersReading = null;
            PrivateHeader privateHeader = null;
            TocBlock tocBlock = null;
            VolumeManagerDatabaseHeader VMDBHeader = null;
            List<DatabasesRecord> databaseRecords = null;

            List<VolumeRecord> volumeRecords = null;
            List<DiskRecord> diskRecords = null;
            List<ComponentRecord> componentRecords = null;
            List<ExtentRecord> extentRecords = null;
            HashSet<long> _partitionOffsets = null;
            try
            {
                headersReading = new DynamicHeadersReading();

                privateHeader = headersReading.PrivateHeaderReading(sysStorageReaderInstance, null);
                tocBlock = headersReading.TOCBlockReading(sysStorageReaderInstance, privateHeader);
                VMDBHeader = headersReading.VolumeManagerDatabaseHeaderReading(sysStorageReaderInstance, privateHeader, tocBlock);
                databaseRecords = headersReading.DatabaseRecordReading(sysStorageReaderInstance, privateHeader, tocBlock, VMDBHeader);
                if (null == databaseRecords)
                    return partitionTable;
                volumeRecords = databaseRecords.Where(item => item.RecordType == RecordType.Volume).Select(a => (VolumeRecord)a).ToList();
                diskRecords = databaseRecords.Where(item => item.RecordType == RecordType.Disk).Select(a => (DiskRecord)a).ToList();
                componentRecords = databaseRecords.Where(item => item.RecordType == RecordType.Component).Select(a => (ComponentRecord)a).ToList();
                extentRecords = databaseRecords.Where(item => item.RecordType == RecordType.Extent).Select(a => (ExtentRecord)a).ToList();


                _partitionOffsets = new HashSet<long>();

                foreach (var volumeRecord in volumeRecords)
                {
                    PartitionInfo partitionInfo = null;

                    List<ComponentRecord> componentRecordsRelatedToVolume = VolumeManagerDatabase.FindComponentsByVolumeID(volumeRecord.Id, componentRecords);
                    if (componentRecordsRelatedToVolume.Count == 0)
                        continue;
                    if (componentRecordsRelatedToVolume.Count == 1)
                    {
                        var componentRecord = componentRecordsRelatedToVolume[0];
                        var extentRecordsForFirstComponent = ComponentRecord.FindExtentsByComponentID(componentRecord.Id, extentRecords);
                        GetVolume(volumeRecord, componentRecord, extentRecordsForFirstComponent, diskRecords, privateHeader, ref partitionInfo, ref _partitionOffsets, ref partitionTable, sysStorageReaderInstance);
                    }
                    else
                    {
                        //It is for Spanned volume
                        var componentRecord = componentRecordsRelatedToVolume[0];
                        GetVolume(volumeRecord, componentRecord, extentRecords, diskRecords, privateHeader, ref partitionInfo, ref _partitionOffsets, ref partitionTable, sysStorageReaderInstance);
                    }
                }
            }
            catch (Exception)
            {

            }
            return partitionTable;
        }

        /// <summary>
        /// Returns a FileSystemType value cast to int, or -1 when no check matches. The checks run
        /// in a fixed order and the first match wins: the NTFS and exFAT checks, then FAT16, then
        /// FAT32. The highest offset read is 0x56, so the buffer must hold at least 87 bytes or
        /// indexing throws. For example, a buffer matching at both 0x36 to 0x3A and 0x52 to 0x56
        /// returns FAT16, because that check comes first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ObtainFileSystemTypeFromSignature(byte[] p_byteDataBuffer)
        {
            int fileSystemType = -1;
            // A match from either the NTFS check or the exFAT check yields the same
            // FileSystemType.NTFS value.
            if (IsNTFSSignatureFound(p_byteDataBuffer) || IsexFATSignatureFound(p_byteDataBuffer))
                fileSystemType = (int)FileSystemType.NTFS;
            else if (IsFAT16SignatureFound(p_byteDataBuffer))
                fileSystemType = (int)FileSystemType.FAT16;
            else if (IsFAT32SignatureFound(p_byteDataBuffer))
                fileSystemType = (int)FileSystemType.FAT32;
            return fileSystemType;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsNTFSSignatureFound(byte[] dataBuffer)
        {
            bool bFlag = false;

            // Compares the four bytes at offsets 3 to 6 against fixed values, and all four must
            // match.
            if (dataBuffer[0x3] == 0x4E &&
                dataBuffer[0x4] == 0x54 &&
                dataBuffer[0x5] == 0x46 &&
                dataBuffer[0x6] == 0x53)
                bFlag = true;

            return bFlag;
        }

        /// <summary>
        /// Internal rather than private like the neighbouring checks, so code outside this class
        /// can call it. It reads up to offset 7.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsexFATSignatureFound(byte[] dataBuffer)
        {
            bool bFlag = false;

            if (dataBuffer[0x3] == 0x45 &&      //0x45 = 'E'
                dataBuffer[0x4] == 0x58 &&		//0x58 = 'X'
                dataBuffer[0x5] == 0x46 &&		//0x46 = 'F'
                dataBuffer[0x6] == 0x41 &&		//0x41 = 'A'
                dataBuffer[0x7] == 0x54)		//0x54 = 'T'
                bFlag = true;

            return bFlag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsFAT32SignatureFound(byte[] dataBuffer)
        {
            bool bFlag = false;

            // All five bytes at offsets 0x52 to 0x56 must match, and any single difference returns
            // false.
            if (dataBuffer[0x52] == 0x46 &&
                dataBuffer[0x53] == 0x41 &&
                dataBuffer[0x54] == 0x54 &&
                dataBuffer[0x55] == 0x33 &&
                dataBuffer[0x56] == 0x32)
                bFlag = true;

            return bFlag;
        }

        /// <summary>
        /// Runs before the FAT32 check in ObtainFileSystemTypeFromSignature, so a buffer passing
        /// both is reported as FAT16.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsFAT16SignatureFound(byte[] dataBuffer)
        {
            bool bFlag = false;

            // These five bytes, at 0x36 to 0x3A, sit just before the FAT32 check range at 0x52.
            if (dataBuffer[0x36] == 0x46 &&
                dataBuffer[0x37] == 0x41 &&
                dataBuffer[0x38] == 0x54 &&
                dataBuffer[0x39] == 0x31 &&
                dataBuffer[0x3A] == 0x36)
                bFlag = true;

            return bFlag;
        }

        /// <summary>
        /// Acts only on concatenated components with exactly one extent, passing them to
        /// SimpleVolume.GetSimpleVolume along with all the shared ref state. Concatenated
        /// components with more extents, stripe and RAID5 layouts, and any other layout all return
        /// without adding an entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void GetVolume(VolumeRecord volumeRecord, ComponentRecord componentRecord,
            List<ExtentRecord> extentRecords, List<DiskRecord> diskRecords, PrivateHeader privateHeader,
            ref PartitionInfo PartitionInfo, ref HashSet<long> _partitionOffsets,
            ref List<PartitionInfo> partitionTable, ISysReader sysStorageReaderInstance)
        {
            if (componentRecord.ExtentLayout == ExtentLayoutName.Concatenated)
            {
                //Simple Volume
                if (componentRecord.NumberOfExtents == 1)
                {
                   // Because these arguments are passed by ref, any assignment GetSimpleVolume
                   // makes to them reaches the variables of the getDynamicPartition call that
                   // started this.
                   Volumes.SimpleVolume.GetSimpleVolume(componentRecord, volumeRecord, extentRecords, diskRecords, privateHeader, ref PartitionInfo, ref _partitionOffsets, ref partitionTable, sysStorageReaderInstance);
                }
                else
                {
                    //Spanned
                }
            }
            else if (componentRecord.ExtentLayout == ExtentLayoutName.Stripe)
            {
                //Software strip 
                return;
            }
            else if (componentRecord.ExtentLayout == ExtentLayoutName.RAID5)
            {
                //Software RAID
                return;
            }
        }
    }
}
