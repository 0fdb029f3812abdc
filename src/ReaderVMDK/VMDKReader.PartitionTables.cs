/*
 * Finds the partitions of a virtual disk from a partition table sector held in a buffer, turns
 * them into PartitionInfo entries, and then builds a file-system reader for each supported volume.
 * The primary MBR scan reads up to four 16-byte entries. A protective 0xEE entry hands the buffer
 * to GetGPTEntries instead, and each extended entry is followed by reading its 512-byte table,
 * parsing it and recursing through that read-and-parse pair until no unseen extended entry is
 * left. The monolithic-sparse variants and the GPT variant that takes a header pass each start
 * sector through MapSectors; the plain variants use sector times 512 directly. Instance sets
 * _partitionOffsets and _partitionExtendedOffsets remember byte offsets already taken,
 * m_ListNextPartitionOffset collects the sector after each entry, and _isStopGetFolderObjects
 * cancels the loops. ReadPartitionPartialInformation runs over the finished table and registers
 * readers in a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using System.Diagnostics;
using System.Text;

using ReaderVMDK.CoreVMDK;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;

using log4net;
using PrinoVex;
using PrinoVex.Storage;

namespace ReaderVMDK
{
  public partial class VMDKReader : IStorageReader, IDisposable
  {
    #region Partition API
    /// <summary>
    /// Parses the primary MBR entries of the sector in dataBuffer into partitionTable, switching to
    /// GPT parsing on a protective entry, then adds the entries of the extended tables.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadPartitionsFromMonolithicSparse(PrinoVex.IO.SysReader SysReaderInstance, int index, ref byte[] dataBuffer, out List<PartitionInfo> partitionTable, PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended, 
      ref int CurrentExtentNo, HostedSparseExtentHeader p_header)
    {
      bool status = true;
      long partitionDiscByteOffset = 0;
      long partitionDiskSectorOffset = 0;
      long totalSectorCount = 0;
      // i is the slot number; it is used in the label and passed to MapSectors.
      int i = 0;
      // 450 is 446, the start of the MBR partition table, plus 4, the type byte inside the first
      // 16-byte entry. Every field below is read relative to that type byte, so index + 4 is the
      // start LBA and index + 8 the sector count.
      index += 450;

      partitionTable = null;
      try
      {
        // Created on first use and shared with the extended and GPT parsers, which add volume byte
        // offsets to it.
        if (_partitionOffsets == null)
          _partitionOffsets = new HashSet<long>();

        if (IsBootSignatureFound(ref dataBuffer))
        {
          // Entries sit at 450, 466, 482 and 498, so index < 512 allows four steps; the scan also
          // ends at the first entry whose type byte is zero.
          while (index < dataBuffer.Length && dataBuffer[index] != 0 && index < 512)
          {
            try
            {

              if (i == 4)
              {
                break;
              }
              // A set stop flag ends the scan between entries; entries read so far are kept, and
              // the extended read after the loop still runs.
              if (_isStopGetFolderObjects)
              {
                break;
              }

              if (dataBuffer[index] != 0)
              {
                int end = index;
                PartitionInfo partition = new PartitionInfo();
                partition.Header = p_header;
                // The type byte is cast straight to FileSystemType; the next three bytes go into
                // Heads, Sectors and Cylinders as read.
                partition.FileSystemType = (FileSystemType)dataBuffer[end];
                partition.Heads = dataBuffer[end + 1];
                partition.Sectors = dataBuffer[end + 2];
                partition.Cylinders = dataBuffer[end + 3];
                // Label from the slot number: the third entry becomes Partition(2).
                partition.PartitionLabel = "Partition(" + i.ToString() + ")";
                end += 4;
                //For Start LBA of Physical Disk

                partitionDiskSectorOffset = BitConverter.ToUInt32(dataBuffer, end);

                // When partitionInfo is null the raw LBA stands; otherwise its OffsetInSectors is
                // added, so an LBA of 2048 under a parent at sector 63 gives 2111.
                partitionDiskSectorOffset += (partitionInfo == null ? 0 : partitionInfo.OffsetInSectors);
                // MapSectors receives the disk sector as an int, the slot number and the extent
                // header, and leaves its result in partition.OffsetInSectors.
                MapSectors(SysReaderInstance, ref partition, (int)partitionDiskSectorOffset, i, p_header);

                // Built from partition.OffsetInSectors after MapSectors has taken partition by ref, not from
                // the raw table value, so any remapping there carries into the byte offset.
                partitionDiscByteOffset = partition.OffsetInSectors * 512;
                end += 4;

                //For Total Number of Sectors
                totalSectorCount = BitConverter.ToUInt32(dataBuffer, end);

                // Sizes come from the 32-bit sector count at 512 bytes per sector, and each unit
                // is truncated from the one before: 204800 sectors give 104857600 bytes, 102400
                // KB, 100 MB and 0 GB.
                partition.TotalSpace = totalSectorCount * 512;
                partition.TotalSpace_KB = partition.TotalSpace / 1024;
                partition.TotalSpace_MB = partition.TotalSpace_KB / 1024;
                partition.TotalSpace_GB = partition.TotalSpace_MB / 1024;

                nextPartitionDiskOffsetFromExtended = partitionDiskSectorOffset + totalSectorCount;
                end += 4;

                // The list is created on the first nonzero entry, so with none it stays null and
                // the extended read returns at once.
                if (partitionTable == null)
                  partitionTable = new List<PartitionInfo>();

                // Either branch stores the mapped byte offset in Offset and the unmapped disk
                // sector in OffsetInSectors. The outcome decides the RAW-Partition label, which a
                // DynamicDisk entry does not get; an invalid DynamicDisk entry has its offsets set
                // by the recheck further down instead.
                if (IsValidPartitionOffset(partitionDiscByteOffset, SysReaderInstance, partition))
                {
                  partition.Offset = partitionDiscByteOffset;
                  partition.OffsetInSectors = partitionDiskSectorOffset;
                }
                else
                {
                  if (status && partition.FileSystemType != FileSystemType.DynamicDisk)
                  {
                    partition.Offset = partitionDiscByteOffset;
                    partition.OffsetInSectors = partitionDiskSectorOffset;
                    partition.PartitionLabel = "RAW-Partition:";
                  }
                }

                // An extended entry is added like the others; its start is the base of the link
                // entries in its tables, which are read after the scan.
                if (partition.FileSystemType == FileSystemType.Extended_LBA)
                {
                  // Stored on the instance because the extended parsers add it to link entries of
                  // type Extended_CHS. It holds the disk sector, not the mapped one, since
                  // OffsetInSectors was just set from partitionDiskSectorOffset.
                  Extended13HBlock_OffsetInSector = partition.OffsetInSectors;
                }

                // Tested on the raw byte at index, the same value that was cast into
                // FileSystemType above.
                if (dataBuffer[index] == 0xEE)
                {
                  // GPT protective entry
                  LoggerInstance.Error("Partition Scheme : GPT");
                  // The GPT result replaces any MBR entries gathered so far, and the method
                  // returns before the extended scan. GetGPTEntries needs dataBuffer to hold at
                  // least 34 sectors; otherwise it yields an empty list and this method returns
                  // false.
                  partitionTable = GetGPTEntries(SysReaderInstance, dataBuffer, p_header);

                  return partitionTable != null && partitionTable.Count > 0;
                }
                else if (partition.FileSystemType == FileSystemType.DynamicDisk)
                {
                  // Dynamic entries are only logged here; the entry is still added below.
                  LoggerInstance.Error("Partition Scheme : MBR Dynamic");
                  LoggerInstance.Error("Not Supported MBR Dynamic in MonolithicSparse");
                }

                if (!IsValidPartitionOffset(partitionDiscByteOffset, SysReaderInstance, partition))
                {
                  partition.Offset = partitionDiscByteOffset;
                  partition.OffsetInSectors = partitionDiskSectorOffset;
                }


                // Unlike the extended parsers, primary entries are added whatever their type and
                // with no duplicate check against _partitionOffsets.
                partitionTable.Add(partition);
                status = true;
                // Recorded in disk sectors: an entry at 2048 with 204800 sectors adds 206848 to
                // m_ListNextPartitionOffset, once.
                nextPartitionDiskOffsetFromExtended = partition.OffsetInSectors + totalSectorCount;
                if (m_ListNextPartitionOffset == null)
                  m_ListNextPartitionOffset = new List<long>();
                if (!m_ListNextPartitionOffset.Contains(nextPartitionDiskOffsetFromExtended))
                  m_ListNextPartitionOffset.Add(nextPartitionDiskOffsetFromExtended);
              }
            }
            catch (Exception e)
            {
              // A failing entry is logged and skipped; the finally block still moves index to the
              // next slot.
              LoggerInstance.Error("Error Reading Partitions from MBR : " + e);
            }
            finally
            {
              index += 16;
            }

            i++;
          }
          // Runs once after the scan for the extended entries found. dataBuffer is passed by ref,
          // so it ends up replaced by the last table sector read.
          ReadExtendedPartitionsFromMonolithicSparse(SysReaderInstance, ref dataBuffer, ref partitionTable);
        }
        else
        {
          LoggerInstance.Error("Corruption in file:OS Boot Sector Not Found");
          // Without the boot signature the table is left to ReadDeletedPartitions, which is given
          // slot 0 and may leave partitionTable null.
          ReadDeletedPartitions(SysReaderInstance, ref partitionTable, i, p_header);
          if (partitionTable == null)
          {
            LoggerInstance.Error("Uninitialized Disk Found");
          }
        }
      }
      catch (Exception e)
      {
        LoggerInstance.Error(e.StackTrace);
        LoggerInstance.Error(e);
      }

      // status is never set to false in this method, so it returns true on every path except the
      // GPT one, including after a caught exception.
      return status;
    }

    /// <summary>
    /// Parses one extended boot record already in dataBuffer, whose parent entry is partitionInfo,
    /// into partitionTable. It then follows the extended entries among them through
    /// ReadExtendedPartitionsFromMonolithicSparse, so nested records are appended to this same
    /// list, and it returns that call's status.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadPartitionsFromExtendedMonolithicSparse(PrinoVex.IO.SysReader SysReaderInstance, int index, long extended13hEntry_OffsetInSector, ref byte[] dataBuffer,
      out List<PartitionInfo> partitionTable, PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended)
    {

      bool status = true;
      long nextPartitionOffsetInSector = 0;
      index += 450;
      partitionTable = null;
      long totalSize = partitionInfo.TotalSpace;
      if (_partitionOffsets == null)
        _partitionOffsets = new HashSet<long>();

      if (IsBootSignatureFound(ref dataBuffer))
      {
        // Same slot layout as the primary scan, but only the type, start and count of each entry
        // are read.
        while (index < dataBuffer.Length && dataBuffer[index] != 0 && index < 512)
        {
          if (_isStopGetFolderObjects)
          {
            break;
          }
          if (dataBuffer[index] != 0)
          {
            long partitionDiscByteOffset = 0;
            long partitionDiskSectorOffset = 0;
            long totalSectorCount = 0;
            int end = index;

            PartitionInfo partition = new PartitionInfo();
            // The header is inherited from the parent entry and later cast to
            // HostedSparseExtentHeader for MapSectors, so a header of another type makes that cast
            // throw.
            partition.Header = partitionInfo.Header;
            partition.FileSystemType = (FileSystemType)dataBuffer[end];
            end += 4;
            partitionDiskSectorOffset = BitConverter.ToUInt32(dataBuffer, end);
            end += 4;

            // Link entries of type Extended_CHS are relative to the first extended partition's
            // start in Extended13HBlock_OffsetInSector; other entries are relative to this
            // record's own sector. With the extended partition and this record both at 1000, a
            // data entry of 63 gives 1063 and a link of 4000 gives 5000.
            if (partition.FileSystemType == FileSystemType.Extended_CHS)
              partitionDiskSectorOffset = partitionDiskSectorOffset + Extended13HBlock_OffsetInSector;
            else
              partitionDiskSectorOffset = partitionDiskSectorOffset + (partitionInfo == null ? 0 : partitionInfo.OffsetInSectors);
            // Mapped with index 4 and the primary entry's header, as primary entries are.
            MapSectors(SysReaderInstance, ref partition, partitionDiskSectorOffset, 4, (HostedSparseExtentHeader)partitionInfo.Header);

            // The mapped byte offset in the file.
            partitionDiscByteOffset = partition.OffsetInSectors * 512;
            totalSectorCount = BitConverter.ToUInt32(dataBuffer, end);
            partition.TotalSpace = totalSectorCount * 512;
            partition.TotalSpace_KB = partition.TotalSpace / 1024;
            partition.TotalSpace_MB = partition.TotalSpace_KB / 1024;
            partition.TotalSpace_GB = partition.TotalSpace_MB / 1024;
            end += 4;

            if (partitionTable == null)
              partitionTable = new List<PartitionInfo>();

            // Both branches store the same offsets; an invalid offset only adds the RAW-Partition
            // label.
            if (IsValidPartitionOffset(partitionDiscByteOffset, SysReaderInstance, partition))
            {
              partition.Offset = partitionDiscByteOffset;
              partition.OffsetInSectors = partitionDiskSectorOffset;
            }
            else
            {
              partition.Offset = partitionDiscByteOffset;
              partition.OffsetInSectors = partitionDiskSectorOffset;
              partition.PartitionLabel = "RAW-Partition:";
            }

            // Only NTFS, the FAT types listed (plain FAT only when
            // ConfigurationSettings.IsFAT16Supported) and the two extended types are kept; any
            // other entry is parsed but left out.
            if (dataBuffer[index] == (byte)FileSystemType.NTFS ||
                dataBuffer[index] == (byte)FileSystemType.BigFat_EBD ||
                dataBuffer[index] == (byte)FileSystemType.ExtendFAT ||
                (dataBuffer[index] == (byte)FileSystemType.FAT && ConfigurationSettings.IsFAT16Supported) ||
                dataBuffer[index] == (byte)FileSystemType.FAT16_2 ||
                dataBuffer[index] == (byte)FileSystemType.Extended_LBA ||
                dataBuffer[index] == (byte)FileSystemType.Extended_CHS)
            {

              // A byte offset already taken ends the scan of this record, which stops a chain that
              // loops back on itself; the entries kept so far still go on to the recursive read.
              if (_partitionOffsets.Contains(partition.Offset))
              {
                break;
              }
              _partitionOffsets.Add(partition.Offset);
              partitionTable.Add(partition);
            }

            status = true;
            // Counted in disk sectors from OffsetInSectors, including for entries that were not
            // kept.
            nextPartitionOffsetInSector = partition.OffsetInSectors + totalSectorCount;
            if (m_ListNextPartitionOffset == null)
              m_ListNextPartitionOffset = new List<long>();
            if (!m_ListNextPartitionOffset.Contains(nextPartitionOffsetInSector))
              m_ListNextPartitionOffset.Add(nextPartitionOffsetInSector);
          }
          index += 16;
        }
      }
      // Recurses on this record's own list, so any link entry kept above is read and its entries
      // are added to partitionTable before the call returns. It also runs when the boot signature
      // was missing; partitionTable is then null and the call returns true.
      status = ReadExtendedPartitionsFromMonolithicSparse(SysReaderInstance, ref dataBuffer, ref partitionTable);

      return status;
    }

    /// <summary>
    /// Same walk as the sparse version but with no MapSectors and no header: the byte offset is the
    /// disk sector times 512, and nested records are read through ReadExtendedPartitions.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadPartitionsFromExtended(PrinoVex.IO.SysReader SysReaderInstance, int index, long extended13hEntry_OffsetInSector, ref byte[] dataBuffer,
      out List<PartitionInfo> partitionTable, PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended)
    {

      bool status = true;
      long nextPartitionOffsetInSector = 0;
      index += 450;
      partitionTable = null;
      long totalSize = partitionInfo.TotalSpace;
      if (_partitionOffsets == null)
        _partitionOffsets = new HashSet<long>();

      if (IsBootSignatureFound(ref dataBuffer))
      {
        while (index < dataBuffer.Length && dataBuffer[index] != 0 && index < 512)
        {
          if (_isStopGetFolderObjects)
          {
            break;
          }
          if (dataBuffer[index] != 0)
          {
            long partitionDiscByteOffset = 0;
            long partitionDiskSectorOffset = 0;
            long totalSectorCount = 0;
            int end = index;

            PartitionInfo partition = new PartitionInfo();
            partition.FileSystemType = (FileSystemType)dataBuffer[end];
            end += 4;
            partitionDiskSectorOffset = BitConverter.ToUInt32(dataBuffer, end);
            end += 4;

            if (partition.FileSystemType == FileSystemType.Extended_CHS)
              partitionDiskSectorOffset = partitionDiskSectorOffset + Extended13HBlock_OffsetInSector;
            else
              partitionDiskSectorOffset = partitionDiskSectorOffset + (partitionInfo == null ? 0 : partitionInfo.OffsetInSectors);

            // A data entry at sector 1063 gives 544256 bytes.
            partitionDiscByteOffset = partitionDiskSectorOffset * 512;
            totalSectorCount = BitConverter.ToUInt32(dataBuffer, end);
            partition.TotalSpace = totalSectorCount * 512;
            partition.TotalSpace_KB = partition.TotalSpace / 1024;
            partition.TotalSpace_MB = partition.TotalSpace_KB / 1024;
            partition.TotalSpace_GB = partition.TotalSpace_MB / 1024;
            end += 4;

            if (partitionTable == null)
              partitionTable = new List<PartitionInfo>();

            if (IsValidPartitionOffset(partitionDiscByteOffset, SysReaderInstance, partition))
            {
              partition.Offset = partitionDiscByteOffset;
              partition.OffsetInSectors = partitionDiskSectorOffset;
            }
            else
            {
              partition.Offset = partitionDiscByteOffset;
              partition.OffsetInSectors = partitionDiskSectorOffset;
              partition.PartitionLabel = "RAW-Partition:";
            }

            if (dataBuffer[index] == (byte)FileSystemType.NTFS ||
                dataBuffer[index] == (byte)FileSystemType.BigFat_EBD ||
                dataBuffer[index] == (byte)FileSystemType.ExtendFAT ||
                (dataBuffer[index] == (byte)FileSystemType.FAT && ConfigurationSettings.IsFAT16Supported) ||
                dataBuffer[index] == (byte)FileSystemType.FAT16_2 ||
                dataBuffer[index] == (byte)FileSystemType.Extended_LBA ||
                dataBuffer[index] == (byte)FileSystemType.Extended_CHS)
            {

              if (_partitionOffsets.Contains(partition.Offset))
              {
                break;
              }
              _partitionOffsets.Add(partition.Offset);
              partitionTable.Add(partition);
            }

            status = true;
            nextPartitionOffsetInSector = partition.OffsetInSectors + totalSectorCount;
            if (m_ListNextPartitionOffset == null)
              m_ListNextPartitionOffset = new List<long>();
            if (!m_ListNextPartitionOffset.Contains(nextPartitionOffsetInSector))
              m_ListNextPartitionOffset.Add(nextPartitionOffsetInSector);
          }
          index += 16;
        }
      }
      // Recursion goes through ReadExtendedPartitions, which keeps the whole walk on the unmapped
      // path.
      status = ReadExtendedPartitions(SysReaderInstance, ref dataBuffer, ref partitionTable);

      return status;
    }

    /// <summary>
    /// Finds extended entries in partitionTable, reads the 512-byte table at each one's byte
    /// offset, parses it with ReadPartitionsFromExtendedMonolithicSparse, and then moves the parsed
    /// entries onto the end of partitionTable. A null or empty table returns true without reading.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadExtendedPartitionsFromMonolithicSparse(PrinoVex.IO.SysReader SysReaderInstance, ref byte[] buffer, ref List<PartitionInfo> partitionTable)
    {


      bool status = true;
      // Shared across the whole walk, this set ensures an extended byte offset is read at most
      // once, which ends the recursion when records point back to one already read.
      if (_partitionExtendedOffsets == null)
        _partitionExtendedOffsets = new HashSet<long>();

      if (partitionTable == null || partitionTable.Count == 0)
        return status;
      List<PartitionInfo> listPartitions = null;
      for (int i = 0; i < partitionTable.Count; i++)
      {
        if (IsPartitionTypeExtended(partitionTable[i].FileSystemType))
        {
          // Offsets already read are skipped without changing status.
          if (_partitionExtendedOffsets.Contains(partitionTable[i].Offset))
          {
          }
          else
          {
            _partitionExtendedOffsets.Add(partitionTable[i].Offset);
            buffer = null;
            // buffer is a ref parameter, so the caller's array is replaced by each sector read
            // here, and status follows the last read and parse.
            status = SysReaderInstance.Read(out buffer, partitionTable[i].Offset, 512);
            if (status && IsBootSignatureFound(ref buffer))
            {
              // listPartitions is this call's out list, so with several extended entries it holds
              // the result of the last one parsed.
              status = ReadPartitionsFromExtendedMonolithicSparse(SysReaderInstance, 0, Extended13HBlock_OffsetInSector, ref buffer,
                  out listPartitions, partitionTable[i], partitionTable[i].Offset + partitionTable[i].TotalSpace);
            }
          }
        }
      }
      // Entries are taken from the end and removed one by one, so they join partitionTable in
      // reverse order, and a stop request leaves the rest out. The scan of partitionTable has
      // already ended, so extended entries added here are not read again at this level; the nested
      // call has already followed them.
      if (listPartitions != null && listPartitions.Count > 0)
      {
        while (listPartitions.Count > 0)
        {
          if (_isStopGetFolderObjects)
          {
            break;
          }
          partitionTable.Add(listPartitions[listPartitions.Count - 1]);
          listPartitions.RemoveAt(listPartitions.Count - 1);
        }
      }
      return status;
    }

    /// <summary>
    /// Plain counterpart of ReadExtendedPartitionsFromMonolithicSparse, parsing each table through
    /// ReadPartitionsFromExtended with no sector mapping; the same visited set and ordering apply.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadExtendedPartitions(PrinoVex.IO.SysReader SysReaderInstance, ref byte[] buffer, ref List<PartitionInfo> partitionTable)
    {


      bool status = true;
      if (_partitionExtendedOffsets == null)
        _partitionExtendedOffsets = new HashSet<long>();

      if (partitionTable == null || partitionTable.Count == 0)
        return status;
      List<PartitionInfo> listPartitions = null;
      for (int i = 0; i < partitionTable.Count; i++)
      {
        if (IsPartitionTypeExtended(partitionTable[i].FileSystemType))
        {
          if (_partitionExtendedOffsets.Contains(partitionTable[i].Offset))
          {
          }
          else
          {
            _partitionExtendedOffsets.Add(partitionTable[i].Offset);
            buffer = null;
            status = SysReaderInstance.Read(out buffer, partitionTable[i].Offset, 512);
            if (status && IsBootSignatureFound(ref buffer))
            {
              status = ReadPartitionsFromExtended(SysReaderInstance, 0, Extended13HBlock_OffsetInSector, ref buffer,
                  out listPartitions, partitionTable[i], partitionTable[i].Offset + partitionTable[i].TotalSpace);
            }
          }
        }
      }
      if (listPartitions != null && listPartitions.Count > 0)
      {
        while (listPartitions.Count > 0)
        {
          if (_isStopGetFolderObjects)
          {
            break;
          }
          partitionTable.Add(listPartitions[listPartitions.Count - 1]);
          listPartitions.RemoveAt(listPartitions.Count - 1);
        }
      }
      return status;
    }

    /// <summary>
    /// Parses the GPT partition array in dataBuffer and maps each start through MapSectors. It
    /// returns only the entries whose boot sector shows a supported file system, or an empty list
    /// when the header check fails or no entry is valid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<PartitionInfo> GetGPTEntries(PrinoVex.IO.SysReader SysReaderInstance, byte[] dataBuffer, HostedSparseExtentHeader p_header)
    {

      List<PartitionInfo> gptEntries = new List<PartitionInfo>();

      try
      {
        // 34 sectors cover the protective MBR, the GPT header at sector 1, and 128 entries of 128
        // bytes in sectors 2 to 33.
        if (dataBuffer != null && dataBuffer.Length >= 512 * 34)
        {
          if (IsGPTHeaderFound(dataBuffer))
          {
            // The entry array is read from byte 1024, sector 2, and the entry count is fixed at
            // 128 rather than read from the header.
            int end = 512 * 2;
            int NumberOfPartitionEntries = 128;
            int partitionCount = 0;
            int sectorCount = 0;
            while (end < dataBuffer.Length && partitionCount < NumberOfPartitionEntries)
            {
              try
              {
                if (_isStopGetFolderObjects)
                {
                  break;
                }
                // The first entry that fails IsValidGPTPartition ends the array.
                if (!IsValidGPTPartition(dataBuffer, end))
                  break;

                PartitionInfo partition = new PartitionInfo();
                partition.Header = p_header;
                // The first 16 bytes are the type GUID; the unique GUID after it is skipped by the
                // 32-byte step.
                partition.PartitionGUID = getPartitionTypeGuid(dataBuffer, end).ToString();
                end += 32;
                partition.OffsetInSectors = BitConverter.ToInt64(dataBuffer, end);
                // sectorCount stays 0, so every entry is mapped as slot 0, and the start LBA is
                // cast to int for the call.
                MapSectors(SysReaderInstance, ref partition, (int)partition.OffsetInSectors, sectorCount, p_header);
                partition.Offset = partition.OffsetInSectors * 512;
                // Offset keeps the mapped bytes from MapSectors, while OffsetInSectors is restored
                // to the raw LBA from the table, which the size below relies on.
                partition.OffsetInSectors = BitConverter.ToInt64(dataBuffer, end);
                partition.PartitionID = new PartitionId();
                partition.PartitionID.ReaderId = this.ReaderID;
                partition.PartitionID.PartitionIdOrOffset = partition.Offset;
                end += 8;
                long endLBA_Add = BitConverter.ToInt64(dataBuffer, end);
                long startLBA_Add = partition.OffsetInSectors;
                // GPT gives the first and last LBA, both inclusive. For example, 2048 and 206847
                // give 204800 sectors, or 104857600 bytes.
                partition.TotalSpace = (endLBA_Add - startLBA_Add + 1) * 512;
                partition.TotalSpace_KB = partition.TotalSpace / 1024;
                partition.TotalSpace_MB = partition.TotalSpace_KB / 1024;
                partition.TotalSpace_GB = partition.TotalSpace_MB / 1024;
                // These two steps skip the end LBA just read and the 8-byte attribute field,
                // leaving end at the 72-byte UTF-16 name.
                end += 8;
                end += 8;
                byte[] partition_label = new byte[72];
                Array.Copy(dataBuffer, end, partition_label, 0, 72);
                // Names shorter than 36 characters are padded with zero characters, which the
                // Replace removes.
                partition.PartitionLabel = Encoding.Unicode.GetString(partition_label);
                partition.PartitionLabel = partition.PartitionLabel.Replace("\0", String.Empty);

                gptEntries?.Add(partition);
              }
              catch (Exception e)
              {
                LoggerInstance.Error("Error Reading GPT Partition Entries : " + e);
              }
              finally
              {
                // 32 + 8 + 8 + 8 + 72 = 128, so end lands on the next entry.
                end += 72;
                partitionCount++;
              }
            }
          }
        }
        if (gptEntries?.Count > 0)
        {
          List<PartitionInfo> volumePartitions = new List<PartitionInfo>();
          bool isStaticGPT = false;
          // IsDynamicGPT sees every parsed entry; its answer only decides whether GUIDs are
          // replaced below.
          if (Storage.Dynamic.GPT.GptDynamicReader.IsDynamicGPT(gptEntries))
          {
            LoggerInstance.Error("Dynamic Type (GPT) Partition found ");
          }
          else
          {
            isStaticGPT = true;
            LoggerInstance.Error("Static Type (GPT) Partition found ");
          }

          for (int i = 0; i < gptEntries.Count; i++)
          {

            var currentPartition = gptEntries[i];

            // The file-system type tested next is whatever ReadBootSector leaves in
            // currentPartition.
            ReadBootSector(SysReaderInstance, ref currentPartition);

            if (currentPartition.FileSystemType == FileSystemType.NTFS ||
                currentPartition.FileSystemType == FileSystemType.RecoveredNTFS_FAT ||
                currentPartition.FileSystemType == FileSystemType.BigFat_EBD ||
                currentPartition.FileSystemType == FileSystemType.ExtendFAT ||
                currentPartition.FileSystemType == FileSystemType.FAT16_2 ||
                currentPartition.FileSystemType == FileSystemType.FAT)
            {

              // On a static table, each kept volume except one labelled Microsoft reserved
              // partition gets a fresh random PartitionGUID in place of its type GUID.
              if (isStaticGPT && currentPartition.PartitionLabel != "Microsoft reserved partition")
              {
                currentPartition.PartitionGUID = Guid.NewGuid().ToString();
              }

              // _partitionOffsets is created by ReadPartitionsFromMonolithicSparse before that
              // method calls here.
              _partitionOffsets.Add(currentPartition.Offset);
              volumePartitions.Add(currentPartition);
            }
            else
            {
              LoggerInstance.Error("Unsupported Filesystem Type (GPT) found:currentPartition.PartitionLabel: "
                   + ((int)currentPartition.FileSystemType).ToString() + "at Partition Offset" + currentPartition.Offset);
            }
          }
          return volumePartitions;
        }
      }
      catch (Exception)
      {
        throw;
      }
      // Reached only when no entry was parsed, so the list returned is empty.
      return gptEntries;
    }

    /// <summary>
    /// Variant without a header or sector mapping. Size is the end of the last LBA in bytes minus
    /// the start byte offset; for example, 206848 * 512 - 1048576 = 104857600.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<PartitionInfo> GetGPTEntries(PrinoVex.IO.SysReader sysStorageReaderInstance, byte[] dataBuffer)
    {

      List<PartitionInfo> gptEntries = new List<PartitionInfo>();

      try
      {
        if (dataBuffer != null && dataBuffer.Length >= 512 * 34)
        {
          if (IsGPTHeaderFound(dataBuffer))
          {
            int end = 512 * 2;
            int NumberOfPartitionEntries = 128;
            int partitionCount = 0;
            while (end < dataBuffer.Length && partitionCount < NumberOfPartitionEntries)
            {
              try
              {
                if (_isStopGetFolderObjects)
                {
                  break;
                }
                if (!IsValidGPTPartition(dataBuffer, end))
                  break;

                PartitionInfo partition = new PartitionInfo();
                partition.PartitionGUID = getPartitionTypeGuid(dataBuffer, end).ToString();
                end += 32;
                partition.OffsetInSectors = BitConverter.ToInt64(dataBuffer, end);
                // No mapping here: Offset is the LBA times 512, and OffsetInSectors stays the raw
                // LBA.
                partition.Offset = partition.OffsetInSectors * 512;
                partition.PartitionID = new PartitionId();
                partition.PartitionID.ReaderId = this.ReaderID;
                partition.PartitionID.PartitionIdOrOffset = partition.Offset;
                end += 8;
                long endLBA_Add = BitConverter.ToInt64(dataBuffer, end);
                partition.TotalSpace = ((endLBA_Add + 1) * 512) - partition.Offset;
                partition.TotalSpace_KB = partition.TotalSpace / 1024;
                partition.TotalSpace_MB = partition.TotalSpace_KB / 1024;
                partition.TotalSpace_GB = partition.TotalSpace_MB / 1024;
                end += 8;
                end += 8;
                byte[] partition_label = new byte[72];
                Array.Copy(dataBuffer, end, partition_label, 0, 72);
                partition.PartitionLabel = Encoding.Unicode.GetString(partition_label);
                partition.PartitionLabel = partition.PartitionLabel.Replace("\0", String.Empty);

                gptEntries?.Add(partition);
              }
              catch (Exception e)
              {
                LoggerInstance.Error("Error Reading GPT Partition Entries : " + e);
              }
              finally
              {
                end += 72;
                partitionCount++;
              }
            }
          }
        }
        if (gptEntries?.Count > 0)
        {
          List<PartitionInfo> volumePartitions = new List<PartitionInfo>();
          bool isStaticGPT = false;
          if (Storage.Dynamic.GPT.GptDynamicReader.IsDynamicGPT(gptEntries))
          {
            LoggerInstance.Error("Dynamic Type (GPT) Partition found ");
          }
          else
          {
            isStaticGPT = true;
            LoggerInstance.Error("Static Type (GPT) Partition found ");
          }

          for (int i = 0; i < gptEntries.Count; i++)
          {
            var currentPartition = gptEntries[i];
            ReadBootSector(SysReaderInstance, ref currentPartition);
            if (currentPartition.FileSystemType == FileSystemType.NTFS ||
                currentPartition.FileSystemType == FileSystemType.RecoveredNTFS_FAT ||
                currentPartition.FileSystemType == FileSystemType.BigFat_EBD ||
                currentPartition.FileSystemType == FileSystemType.ExtendFAT ||
                currentPartition.FileSystemType == FileSystemType.FAT16_2 ||
                currentPartition.FileSystemType == FileSystemType.FAT)
            {

              // Same GUID rule as the mapped variant, applied after ReadBootSector has set the
              // type.
              if (isStaticGPT && currentPartition.PartitionLabel != "Microsoft reserved partition")
              {
                currentPartition.PartitionGUID = Guid.NewGuid().ToString();
              }

              _partitionOffsets.Add(currentPartition.Offset);
              volumePartitions.Add(currentPartition);
            }
            else
            {
              LoggerInstance.Error("Unsupported Filesystem Type (GPT) found:currentPartition.PartitionLabel: "
                   + ((int)currentPartition.FileSystemType).ToString());
            }
          }
          return volumePartitions;
        }
      }
      catch (Exception)
      {
        throw;
      }
      return gptEntries;
    }

    #endregion


    #region Reader Instance
    /// <summary>
    /// Gives each entry it reaches a PartitionId from ReaderID and its byte offset. For each
    /// non-extended entry it creates the reader its type calls for, lets that reader fill in the
    /// entry by ref, and registers it in fileSystemReaders under PartitionID.ReaderId; device name,
    /// media type and size are then copied onto the entry. Returns true on every path, since status
    /// is never set false and exceptions are swallowed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadPartitionPartialInformation(PrinoVex.IO.SysReader SysReaderInstance, ref PartitionInfo[] partitionTable, ref Dictionary<string, IFileSystemReader> fileSystemReaders)
    {
      bool status = true;
      try
      {
        // A null or empty table leaves fileSystemReaders untouched, even when it is null.
        if (partitionTable != null && partitionTable.Length != 0)
        {
          if (fileSystemReaders == null)
            fileSystemReaders = new Dictionary<string, IFileSystemReader>();

          for (int i = 0; i < partitionTable.Length; i++)
          {
            partitionTable[i].PartitionID = new PartitionId(ReaderID, partitionTable[i].Offset.ToString());
            // Extended entries get an ID but no reader and no device fields.
            if (IsPartitionTypeExtended(partitionTable[i].FileSystemType))
            {

            }
            else
            {
              // NTFS and exFAT share this partition type, so the boot sector signature decides
              // which reader is built.
              if ((FileSystemType.NTFS) == partitionTable[i].FileSystemType)
              {
                if (status && IsNTFSSignatureFound(partitionTable[i].BootSector))
                {
                  NTFSReader ntfsReader = new NTFSReader(this, partitionTable[i], SysReaderInstance);
                  ntfsReader.GetPartitionInformation(ref partitionTable[i]);
                  // Keys for NTFS and exFAT come from the PartitionId built above; a key already
                  // present is logged and the new reader is dropped.
                  if (!(fileSystemReaders.ContainsKey(partitionTable[i].PartitionID.ReaderId)))
                    fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, ntfsReader);
                  else
                    LoggerInstance.Error("ReaderID : " + partitionTable[i].PartitionID.ReaderId + "already added");

                }
                else if (status && IsexFATSignatureFound(partitionTable[i].BootSector))
                {
                  // The entry is retyped RecoveredNTFS_FAT before the exFAT reader sees it.
                  partitionTable[i].FileSystemType = FileSystemType.RecoveredNTFS_FAT;
                  exFATReader exfatReader = new exFATReader(this, partitionTable[i], SysReaderInstance);
                  exfatReader.GetPartitionInformation(ref partitionTable[i]);
                  if (!(fileSystemReaders.ContainsKey(partitionTable[i].PartitionID.ReaderId)))
                    fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, exfatReader);
                  else
                    LoggerInstance.Error("ReaderID : " + partitionTable[i].PartitionID.ReaderId + "already added");
                }
                else
                {
                  // When neither signature is found, an NTFS reader is still registered, without
                  // partition information, under a fresh GUID as the FAT readers are, so a second
                  // such entry does not collide with the first one's key.
                  partitionTable[i].PartitionID.ReaderId = Guid.NewGuid().ToString();
                  NTFSReader ntfsReader = new NTFSReader(this, partitionTable[i], SysReaderInstance);
                  fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, ntfsReader);
                }
              }
              else if (FileSystemType.BigFat_EBD == partitionTable[i].FileSystemType || FileSystemType.ExtendFAT == partitionTable[i].FileSystemType)
              {
                // FAT32 and FAT16 entries get a fresh random GUID as key, so each FAT volume is
                // registered under its own key.
                partitionTable[i].PartitionID.ReaderId = Guid.NewGuid().ToString();
                FAT32Reader fat32Reader = new FAT32Reader(this, partitionTable[i], SysReaderInstance);
                fat32Reader.GetPartitionInformation(ref partitionTable[i]);
                if (!(fileSystemReaders.ContainsKey(partitionTable[i].PartitionID.ReaderId)))
                  fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, fat32Reader);
                else
                  LoggerInstance.Error("ReaderID : " + partitionTable[i].PartitionID.ReaderId + "already added");
              }
              else if (FileSystemType.FAT == partitionTable[i].FileSystemType || FileSystemType.FAT16_2 == partitionTable[i].FileSystemType)
              {
                partitionTable[i].PartitionID.ReaderId = Guid.NewGuid().ToString();
                FAT16Reader fat16Reader = new FAT16Reader(this, partitionTable[i], SysReaderInstance);
                fat16Reader.GetPartitionInformation(ref partitionTable[i]);
                fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, fat16Reader);
              }
              else
              {
                // DataCarving entries keep the PartitionId key. Entries of any other type get no
                // reader but still receive the device fields below.
                if (partitionTable[i].FileSystemType == FileSystemType.DataCarving)
                {
                  DataCaving dataCaving = new DataCaving(this, partitionTable[i], SysReaderInstance);
                  dataCaving.GetPartitionInformation(ref partitionTable[i]);
                  fileSystemReaders.Add(partitionTable[i].PartitionID.ReaderId, dataCaving);
                }
              }

              partitionTable[i].DeviceID = SysReaderInstance.Name;
              partitionTable[i].DeviceMediaType = PrinoVex.Storage.Common.DeviceMediaType;
              // Size is read in its own try, so a failing size query leaves DeviceSize unset
              // without stopping the loop.
              try
              {
                partitionTable[i].DeviceSize = (ulong)SysReaderInstance.Size;
              }
              catch (System.Exception)
              {

              }
            }
          }
          status = true;
        }
      }
      catch (Exception)
      {
      }
      return status;
    }

    #endregion
  }
}
