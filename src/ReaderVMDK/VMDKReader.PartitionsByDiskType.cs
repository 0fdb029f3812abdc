/*
 * Finds the partitions of a VMDK image for each disk layout: monolithic flat, monolithic sparse,
 * split sparse, and a whole-image data carving fallback. Each GetPartitionFrom method picks the
 * extent reader, reads the first 33554432 bytes, hands them to the matching ReadPartitionsFrom
 * parser, and passes the resulting table to ReadPartitionPartialInformation. Sparse layouts
 * translate virtual sectors into extent-file sectors through MapSectors and the grain table. The
 * parsers and the deleted-partition scan share _partitionOffsets to skip byte offsets already
 * seen, and m_ListNextPartitionOffset to collect partition end sectors. The GetPartitionFrom
 * methods reset the offset sets at the end, so the next disk starts empty.
 */
#region Using Directives

using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;
using PrinoVex;
using PrinoVex.IO;
using PrinoVex.Storage;
using Utilities;
using log4net;
using Storage.Dynamic.MBR;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using ReaderVMDK.CoreVMDK;
using log4net.Config;

#endregion Using Directives

namespace ReaderVMDK
{
    /// <summary>
    /// Implementation of IStorageReader for VMDK Image Reader
    /// </summary>
    public partial class VMDKReader : TORTEZA.Storage.IStorageReader, IDisposable
    {
        #region Private Methods
        
        /// <summary>
        /// Turns a virtual disk sector into the sector that holds its data inside a sparse extent
        /// file, by looking up its grain in the grain table. It returns one (file sector, count)
        /// pair covering at most the rest of that grain. It also writes the file sector into
        /// currentPartitionInfo.OffsetInSectors. Example with GrainSize 128, sectorIndex 2050 and
        /// sectorCount 200: grain 16, grain-table sector 0, entry 16, offset 2 within the grain,
        /// and count min(200, 126) = 126.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private KeyValuePairList<long, int> MapSectors(SysReader SysReaderInstance, ref PartitionInfo currentPartitionInfo, long sectorIndex, int sectorCount, HostedSparseExtentHeader p_header)
        {
            // The grain-table start is read once and cached in m_grainTableStartSector. Later
            // calls reuse the cached value without reading the grain directory again.
            if (!m_grainTableStartSector.HasValue)
            {
                byte[] grainDirectoryBytes = null;
                SysReaderInstance.Read(out grainDirectoryBytes, p_header.GdOffset * 512, 512);
                // The first 32-bit entry of the grain directory gives the sector of the first
                // grain table. Later tables are addressed as if they were stored back to back from
                // there.
                m_grainTableStartSector = LittleEndianConverter.ToUInt32(grainDirectoryBytes, 0);
            }

            // One 512-byte grain-table sector holds 128 four-byte entries. The grain index
            // therefore splits into the table sector to read and the entry within it.
            long grainIndex = sectorIndex / p_header.GrainSize;
            long grainTableSectorIndex = grainIndex / 128;
            int grainTableIndex = (int)grainIndex % 128;

            // Number of 512-byte grain-table sectors to read, never less than 1 because of the
            // Max. For example, sectorCount 1 at entry 16 gives ceiling((1 - 112) / 4.0) = -27, so
            // one sector is read. With sectorCount 200, it gives (200 - 112) / 4.0 = 22 sectors.
            int numberOfGrainTableEntriesToRead = (int)Math.Max(Math.Ceiling((sectorCount - (128 - grainTableIndex)) / 4.0), 1);

            byte[] grainTableSectorBytes = null;
            SysReaderInstance.Read(out grainTableSectorBytes, (m_grainTableStartSector.Value + grainTableSectorIndex) * 512, numberOfGrainTableEntriesToRead * 512);

            // Position of sectorIndex inside its grain. It is added to the grain's file sector
            // below, so the result points at the requested sector and not at the grain start.
            long sectionSectorOffset = sectorIndex % p_header.GrainSize;
            KeyValuePairList<long, int> result = new KeyValuePairList<long, int>();
            uint startSectorIndex = LittleEndianConverter.ToUInt32(grainTableSectorBytes, grainTableIndex * 4);
            startSectorIndex += (uint)sectionSectorOffset;

            // The run is cut at the end of the grain, because the next grain's data is found
            // through a separate table entry. Only this first run is returned.
            int numberOfSectorsToRead = (int)Math.Min(sectorCount, p_header.GrainSize - sectionSectorOffset);
            result.Add(startSectorIndex, numberOfSectorsToRead);

            // Save the location of this partition
            currentPartitionInfo.OffsetInSectors = startSectorIndex;
            return result;
        }
        
        /// <summary>
        /// Reads the partition table of one sparse extent. It switches SysReaderInstance to the
        /// reader for extent p_CurrentExtentNo, loads 33554432 bytes (32 MiB) from that extent's
        /// Offset, parses the MBR through the grain table, and fills partitionTable and
        /// fileSystemReaders. It returns false when an exception is caught. Otherwise it returns
        /// the parser's result, or true once partitions were found.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
		private bool GetPartitionFromMonolithicSparse(HostedSparseExtentHeader p_header, out PartitionInfo[] partitionTable, out Dictionary<string, IFileSystemReader> fileSystemReaders, int p_CurrentExtentNo, bool p_ReadDeletedPartition)
		{
			bool result = true;
			partitionTable = null;
			fileSystemReaders = null;
            int CurrentExtentNo = p_CurrentExtentNo;
            List<PartitionInfo> PartitionTable = null;

            try
            {
                // The existing SysReaderInstance only gates the read. It is then replaced by the
                // reader keyed by the folder path, the directory separator and the extent's file
                // name.
                if (SysReaderInstance != null)
                {
                    byte[] dataBuffer = null;
                    SysReaderInstance = m_SysReaderObject[FolderPath + System.IO.Path.DirectorySeparatorChar + m_Extents[CurrentExtentNo].FileName];
                    result = SysReaderInstance.Read(out dataBuffer, m_Extents[CurrentExtentNo].Offset, 33554432);
                    // A null buffer skips parsing, and the method then returns the value of the
                    // read call.
                    if (dataBuffer != null)
                    {
                        // Read Partitions from MBR
                        List<PartitionInfo> mbrPartitions = null;
                        result = ReadPartitionsFromMonolithicSparse(SysReaderInstance, 0, ref dataBuffer, out mbrPartitions, null, 0, ref CurrentExtentNo, p_header);
                        // The parsed list is replaced by what RemoveAllExtendedPartitionsIfAny
                        // returns, before the count check decides whether a table exists.
                        mbrPartitions = RemoveAllExtendedPartitionsIfAny(mbrPartitions);
                        if (result && mbrPartitions != null && mbrPartitions.Count > 0)
                        {
                            partitionTable = mbrPartitions.ToArray();

                            // ReadPartitionPartialInformation may update the table through ref and
                            // builds fileSystemReaders. Its return value is overwritten with true
                            // on the next line, so finding partitions is enough for this method to
                            // report success.
                            result = ReadPartitionPartialInformation(SysReaderInstance, ref partitionTable, ref fileSystemReaders);

                            result = true;

							if (partitionTable != null && partitionTable.Length > 0)
							{
								if (PartitionTable == null)
                                    PartitionTable = new List<PartitionInfo>();

								// The local PartitionTable list only collects the partitions
								// found. The out parameter partitionTable was already set from
								// mbrPartitions above.
								PartitionTable.InsertRange(0, partitionTable);
                            }
                        }
                        if (mbrPartitions != null && mbrPartitions.Count > 0)
                        {
                            // The parsed partitions are written through Display after an
                            // Error-level log line. This happens whether or not the detail read
                            // succeeded.
                            LoggerInstance.Error("Partitions : ");
                            Display(mbrPartitions.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from switching readers, reading or parsing ends the call with
                // false, after the stack trace and the exception are logged.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex);
                result = false;
            }
            // Cleared as the other disk kinds do, so the extended tables of the next disk are read.
            _partitionOffsets?.Clear();
            _partitionExtendedOffsets?.Clear();
			return result;
		}
        
		/// <summary>
		/// Reads the partition table of a split sparse disk from its first extent. It uses the
		/// current SysReaderInstance as it is and the Offset of m_Extents[0]. Partitions are parsed
		/// through ReadPartitionsFromTwoGbMaxExtentSparse with the grain-table header, then passed
		/// to ReadPartitionPartialInformation. An exception is logged but does not change result,
		/// which keeps its last value.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool GetPartitionFromTwoGbMaxExtentSparse(out PartitionInfo[] partitionTable, out Dictionary<string, IFileSystemReader> fileSystemReaders, HostedSparseExtentHeader p_header)
		{
			bool result = true;
			partitionTable = null;
			fileSystemReaders = null;
            int CurrentExtentNo = 0;
            List<PartitionInfo> PartitionTable = null;

            try
            {
                if (SysReaderInstance != null)
                {
                    byte[] dataBuffer = null;

                    // Unlike the monolithic sparse path, the reader is not switched to the
                    // extent's file before this read.
                    result = SysReaderInstance.Read(out dataBuffer, m_Extents[0].Offset, 33554432);

                    if (dataBuffer != null)
                    {
                        // Read Partitions from MBR
                        List<PartitionInfo> mbrPartitions = null;
                        result = ReadPartitionsFromTwoGbMaxExtentSparse(SysReaderInstance, 0, ref dataBuffer, out mbrPartitions, null, 0, ref CurrentExtentNo, p_header);
                        if (result && mbrPartitions != null && mbrPartitions.Count > 0)
                        {
                            partitionTable = mbrPartitions.ToArray();
                            // As in the other layouts, this result is replaced by true on the next
                            // line once partitions exist.
                            result = ReadPartitionPartialInformation(SysReaderInstance, ref partitionTable, ref fileSystemReaders);

                            result = true;

							if (partitionTable != null && partitionTable.Length > 0)
							{
								if (PartitionTable == null)
                                    PartitionTable = new List<PartitionInfo>();

								PartitionTable.InsertRange(0, partitionTable);
                            }
                        }
                        if (mbrPartitions != null && mbrPartitions.Count > 0)
                        {
                            LoggerInstance.Error("Partitions : ");
                            Display(mbrPartitions.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            // The offset sets are cleared and then set to null. The next parse therefore creates
            // fresh ones through its own null check.
            if (_partitionOffsets != null)
                _partitionOffsets.Clear();
            _partitionOffsets = null;
            if (_partitionExtendedOffsets != null)
                _partitionExtendedOffsets.Clear();
            _partitionExtendedOffsets = null;
            // The out table is taken from the collected list only when that list holds entries.
            if (PartitionTable != null && PartitionTable.Count > 0)
                partitionTable = PartitionTable.ToArray();

			return result;
		}

        /// <summary>
        /// Used when no partition table is read. It builds a single DataCarving entry covering the
        /// whole image and passes it to ReadPartitionPartialInformation. PartitionCount only
        /// becomes the suffix of the entry's label.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetPartitionFromDataCaving(SysReader sysStorageReaderInstance, out PartitionInfo[] partitionTable, out Dictionary<string, IFileSystemReader> fileSystemReaders, int PartitionCount)
        {
            bool result = true;
            partitionTable = null;
            fileSystemReaders = null;

            try
            {
                // Read Partitions from MBR
                List<PartitionInfo> PartitionTable = null;
                // The returned flag is ignored. If the list were still null, ToArray would throw,
                // the catch would log it, and result would stay true.
                ReadPartitionsFromDataCaving(sysStorageReaderInstance, PartitionCount, ref PartitionTable, null);

                partitionTable = PartitionTable.ToArray();
                // Partition details are read through the SysReaderInstance field, not the
                // sysStorageReaderInstance parameter.
                result = ReadPartitionPartialInformation(SysReaderInstance, ref partitionTable, ref fileSystemReaders);                
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex);
            }
            return result;
        }
        
        /// <summary>
        /// Reads the partition table of a flat extent. It switches SysReaderInstance to the
        /// extent's file reader, loads 33554432 bytes, and parses the MBR and any extended tables.
        /// When p_ReadDeletedPartition is set, it also scans for partitions missing from the table.
        /// The result follows the parser and becomes true once partitions are found. An exception
        /// is logged and leaves result at its last value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool GetPartitionFromMonolithicFlat(HostedSparseExtentHeader p_header, out PartitionInfo[] partitionTable, out Dictionary<string, IFileSystemReader> fileSystemReaders, int p_CurrentExtentNo, bool p_ReadDeletedPartition)
        {
            bool result = true;
            partitionTable = null;
            fileSystemReaders = null;
            int CurrentExtentNo = p_CurrentExtentNo;

            List<PartitionInfo> PartitionTable = null;
            
            try
            {
                if (SysReaderInstance != null)
                {
                    byte[] dataBuffer = null;

                    SysReaderInstance = m_SysReaderObject[FolderPath + System.IO.Path.DirectorySeparatorChar + m_Extents[CurrentExtentNo].FileName];
                    // Reads from byte 0 of the extent file, not from the extent's Offset as the
                    // sparse path does.
                    result = SysReaderInstance.Read(out dataBuffer, 0, 33554432);

                    if (dataBuffer != null)
                    {
                        // Read Partitions from MBR
                        List<PartitionInfo> mbrPartitions = null;
                        result = ReadPartitionsFromMonolithicFlat(SysReaderInstance, 0, ref dataBuffer, out mbrPartitions, null, 0);

                        // The list passed to the deleted-partition scan is the one returned by
                        // RemoveAllExtendedPartitionsIfAny.
                        mbrPartitions = RemoveAllExtendedPartitionsIfAny(mbrPartitions);

						if (p_ReadDeletedPartition)
                        	ReadDeletedPartitionFromMonolithicFlat(SysReaderInstance, ref mbrPartitions);

                        if (result && mbrPartitions != null && mbrPartitions.Count > 0)
                        {
                            partitionTable = mbrPartitions.ToArray();
                            result = ReadPartitionPartialInformation(SysReaderInstance, ref partitionTable, ref fileSystemReaders);

                            result = true;

							if (partitionTable != null && partitionTable.Length > 0)
							{
								if (PartitionTable == null)
									PartitionTable = new List<PartitionInfo>();

								PartitionTable.InsertRange(0, partitionTable);
							}
						}
						if (mbrPartitions != null && mbrPartitions.Count > 0)
                        {
                            LoggerInstance.Error("Partitions : ");
                            Display(mbrPartitions.ToArray());
                        }
                    }
                }

                // This reset sits inside the try block. After an exception, the offset sets
                // therefore keep their entries.
                if (_partitionOffsets != null)
                    _partitionOffsets.Clear();
                _partitionOffsets = null;
                if (_partitionExtendedOffsets != null)
                    _partitionExtendedOffsets.Clear();
                _partitionExtendedOffsets = null;
                if (PartitionTable != null && PartitionTable.Count > 0)
                    partitionTable = PartitionTable.ToArray();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Starts the lost-partition scan of a flat disk at the sector given by the
        /// FirstSectorOfMBR application setting. It always returns false, and any partitions found
        /// come back through partitionTable.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDeletedPartitionFromMonolithicFlat(ISysReader sysStorageReaderInstance, ref List<PartitionInfo> partitionTable)
        {
            bool result = false;
            long nextProbablePartitionOffsetInSector = 0;

            try
            {
                // A missing setting makes long.Parse throw, and the catch then falls back to
                // sector 2048.
                nextProbablePartitionOffsetInSector = long.Parse(ConfigurationManager.AppSettings["FirstSectorOfMBR"]);
            }
            catch (Exception ex)
            {
                nextProbablePartitionOffsetInSector = 2048;
                LoggerInstance.Error("Parse Preliminary Sector" + nextProbablePartitionOffsetInSector + " : " + ex.Message);
            }
            // The scan both looks up and records offsets in _partitionOffsets, so the set must
            // exist before the first call.
            if (_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();
            CheckForDeletedPartitions(sysStorageReaderInstance, nextProbablePartitionOffsetInSector, ref partitionTable);
            return result;
        }

        /// <summary>
        /// Sparse-disk version of the flat scan. It starts at FirstSectorOfMBR, or at sector 34
        /// when the setting is missing or invalid, and passes sectorIndex and the extent header on
        /// to the mapping overload. It always returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadDeletedPartitions(ISysReader sysStorageReaderInstance, ref List<PartitionInfo> partitionTable, long sectorIndex, HostedSparseExtentHeader p_header)
        {
            bool result = false;
            long nextProbablePartitionOffsetInSector = 0;

            try
            {
                nextProbablePartitionOffsetInSector = long.Parse(ConfigurationManager.AppSettings["FirstSectorOfMBR"]);
            }
            catch (Exception ex)
            {
                nextProbablePartitionOffsetInSector = 34;
                LoggerInstance.Error("Parse Preliminary Sector" + nextProbablePartitionOffsetInSector + " : " + ex.Message);
            }
            if (_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();
            CheckForDeletedPartitions(sysStorageReaderInstance, nextProbablePartitionOffsetInSector, ref partitionTable, sectorIndex, p_header);
            return result;
        }

		/// <summary>
		/// Probes one candidate sector of a sparse disk for a boot sector, then calls itself for
		/// the next candidate while candidates keep moving forward. A recognized file system adds a
		/// Lost-Partition entry and the scan moves past its size. A boot signature without a
		/// recognized file system moves the candidate by the value at 0x1C6, or by 0x800 sectors
		/// when the field at 0x1C2 is empty. No boot signature ends the scan.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckForDeletedPartitions(ISysReader sysStorageReaderInstance, long nextProbablePartitionOffsetInSector, ref List<PartitionInfo> partitionTable, long sectorIndex, HostedSparseExtentHeader p_header)
		{
			PartitionInfo lostPartition = null;			
			bool readOk = false;
			bool filesystemFound = false;
			byte[] bootsector = null;
			long currentOffsetInSector = nextProbablePartitionOffsetInSector;

			lostPartition = new PartitionInfo();
			lostPartition.OffsetInSectors = nextProbablePartitionOffsetInSector;

			// Only the side effect of MapSectors is used: lostPartition.OffsetInSectors becomes
			// the file sector from which the boot sector is read.
			MapSectors(SysReaderInstance, ref lostPartition, (int)nextProbablePartitionOffsetInSector, (int)sectorIndex, p_header);

			readOk = sysStorageReaderInstance.Read(out bootsector, lostPartition.OffsetInSectors * 512, 512);

			if (IsBootSignatureFound(ref bootsector))
			{
				if(ValidateFileSystemTypeFromSignature(bootsector))
				{
					// A value of -1 means the type could not be determined. This ends the whole
					// scan without adding the entry.
					int retFSType = ObtainFileSystemTypeFromSignature(bootsector);
					if (retFSType == -1)
						return;

					lostPartition.FileSystemType = (FileSystemType)retFSType;

					// After the read, the offsets are set back to the virtual disk position,
					// overwriting the file sector that MapSectors stored.
					lostPartition.Offset = nextProbablePartitionOffsetInSector * 512;
					lostPartition.OffsetInSectors = nextProbablePartitionOffsetInSector;

					lostPartition.TotalSpace = ObtainTotalSizeFromRecord(bootsector, lostPartition.FileSystemType);

					// Sizes come from repeated division by 1024. For example, TotalSpace 104857600
					// gives 102400 KB and 100 MB.
					lostPartition.TotalSpace_KB = (lostPartition.TotalSpace / 1024);
					lostPartition.TotalSpace_MB = (lostPartition.TotalSpace_KB / 1024);
					lostPartition.TotalSpace_GB = (lostPartition.TotalSpace_MB / 1024);

					lostPartition.BootSector = bootsector;

					// An offset already in _partitionOffsets, from the MBR parse or an earlier
					// step of this scan, is not added again. It is still used to compute the next
					// candidate.
					if (!_partitionOffsets.Contains(lostPartition.Offset))
					{
						// The letter is the current driveLetter cast to char, and driveLetter is
						// then decremented. If driveLetter holds 'Z', successive lost partitions
						// get Z: and then Y:.
						lostPartition.PartitionLetter = ((char)driveLetter--).ToString() + ":";
						lostPartition.PartitionLabelWMI = "Lost-Partition";
						_partitionOffsets.Add(lostPartition.Offset);

						// add to partition table
						if (partitionTable == null)
							partitionTable = new List<PartitionInfo>();

						// A second guard, which skips the add when the list already holds an entry
						// with the same byte offset.
						if (!partitionTable.Exists(pi => pi.Offset.Equals(lostPartition.Offset)))
							partitionTable.Add(lostPartition);
					}

					// The next candidate is the sector just past this file system. For example,
					// start 2048 with 104857600 bytes gives 2048 + 204800 = 206848.
					nextProbablePartitionOffsetInSector = lostPartition.OffsetInSectors + lostPartition.TotalSpace / 512;
					filesystemFound = true;
				}
				else
				{
					int partitionTableByteIndex = 0;

					partitionTableByteIndex += 0x01c2;
					// For a sector with a boot signature but no recognized file system, the four
					// bytes from 0x1C2 decide the step. If they are all zero, the candidate jumps
					// 0x800 sectors ahead.
					if (bootsector[partitionTableByteIndex] == 0 && System.BitConverter.ToInt32(bootsector, partitionTableByteIndex) == 0)
					{
						nextProbablePartitionOffsetInSector += 0x800;
					}
					else
					{
						partitionTableByteIndex += 4;

						// Otherwise, the signed 32-bit value at 0x1C6 is added to the current
						// candidate sector.
						int lengthOfCurrentPartition = System.BitConverter.ToInt32(bootsector, partitionTableByteIndex);
						nextProbablePartitionOffsetInSector += lengthOfCurrentPartition;
					}
					filesystemFound = true;
				}
			}

			if (filesystemFound)
			{
				// A file system as large as the whole reader leaves no room for another one, so
				// the scan stops there.
				if (lostPartition != null && lostPartition.TotalSpace >= sysStorageReaderInstance.Size)
					return;

				// A step of zero or less would revisit or go backwards, so the scan stops. This
				// overload has no upper sector bound, so otherwise it continues until a candidate
				// lacks a boot signature.
				if (nextProbablePartitionOffsetInSector <= currentOffsetInSector)
					return;

				CheckForDeletedPartitions(sysStorageReaderInstance, nextProbablePartitionOffsetInSector, ref partitionTable, sectorIndex, p_header);
			}
		}

		/// <summary>
		/// Same probing as the sparse overload, but each candidate boot sector is read directly at
		/// its virtual sector, and no KB, MB or GB sizes are set. The scan also stops once the next
		/// candidate lies past the end of the reader. Each partition found adds one level of
		/// recursion.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckForDeletedPartitions(ISysReader sysStorageReaderInstance, long nextProbablePartitionOffsetInSector, ref List<PartitionInfo> partitionTable)
		{
			PartitionInfo lostPartition = null;
			bool readOk = false;
			bool filesystemFound = false;
			byte[] bootsector = null;
			long currentOffsetInSector = nextProbablePartitionOffsetInSector;
						
			readOk = sysStorageReaderInstance.Read(out bootsector, nextProbablePartitionOffsetInSector * 512, 512);

			if (IsBootSignatureFound(ref bootsector))
			{
				if(ValidateFileSystemTypeFromSignature(bootsector))
				{
					// Here lostPartition is created only when a file system is recognized. It
					// stays null in the signature-only branch, which skips the size check below.
					lostPartition = new PartitionInfo();

					int retFSType = ObtainFileSystemTypeFromSignature(bootsector);
					if (retFSType == -1)
						return;

					lostPartition.FileSystemType = (FileSystemType)retFSType;

					lostPartition.Offset = nextProbablePartitionOffsetInSector * 512;
					lostPartition.OffsetInSectors = nextProbablePartitionOffsetInSector;

					lostPartition.TotalSpace = ObtainTotalSizeFromRecord(bootsector, lostPartition.FileSystemType);
					lostPartition.BootSector = bootsector;

					// Offsets seen in the MBR parse or earlier in this scan are not added again,
					// but the scan still advances past them.
					if (!_partitionOffsets.Contains(lostPartition.Offset))
					{
						lostPartition.PartitionLetter = ((char)driveLetter--).ToString() + ":";
						lostPartition.PartitionLabelWMI = "Lost-Partition";
						_partitionOffsets.Add(lostPartition.Offset);

						// add to partition table
						if (partitionTable == null)
							partitionTable = new List<PartitionInfo>();

						if (!partitionTable.Exists(pi => pi.Offset.Equals(lostPartition.Offset)))
							partitionTable.Add(lostPartition);
					}

					nextProbablePartitionOffsetInSector = lostPartition.OffsetInSectors + lostPartition.TotalSpace / 512;
					filesystemFound = true;
				}
				else
				{
					int partitionTableByteIndex = 0;
					partitionTableByteIndex += 0x01c2;
					// Same step rule as the sparse overload: an all-zero field at 0x1C2 jumps 2048
					// sectors, and otherwise the candidate moves by the value at 0x1C6.
					if (bootsector[partitionTableByteIndex] == 0 && System.BitConverter.ToInt32(bootsector, partitionTableByteIndex) == 0)
					{
						nextProbablePartitionOffsetInSector += 0x800;
					}
					else
					{
						partitionTableByteIndex += 4;

						int lengthOfCurrentPartition = System.BitConverter.ToInt32(bootsector, partitionTableByteIndex);
						nextProbablePartitionOffsetInSector += lengthOfCurrentPartition;
					}
					filesystemFound = true;
				}
			}

			if (filesystemFound)
			{
				if (lostPartition != null && lostPartition.TotalSpace >= sysStorageReaderInstance.Size)
					return;

				// The upper bound is the reader size in sectors. For example, a 1073741824-byte
				// reader stops before sector 2097152.
				if (nextProbablePartitionOffsetInSector <= currentOffsetInSector ||
					nextProbablePartitionOffsetInSector >= sysStorageReaderInstance.Size / 512)
					return;

				CheckForDeletedPartitions(sysStorageReaderInstance, nextProbablePartitionOffsetInSector, ref partitionTable);
			}
		}

        #region From Data Caving
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPartitionsFromDataCaving(SysReader sysStorageReaderInstance, int p_PartitionCount, ref List<PartitionInfo> partitionTable, PartitionInfo partitionInfo)
        {
            // Appends one DataCarving entry, sized to the whole SysReaderInstance field and
            // labeled Common.DefaultPartitionLabel plus p_PartitionCount, creating the list when
            // it is null. The sysStorageReaderInstance and partitionInfo parameters are not read.
            // It returns false only when an exception is caught.
            try
            {
                PartitionInfo partition = new PartitionInfo();
                partition.FileSystemType = FileSystemType.DataCarving;

                partition.PartitionLabel = Common.DefaultPartitionLabel + p_PartitionCount.ToString();

                partition.TotalSpace = SysReaderInstance.Size;
                partition.TotalSpace_KB = (partition.TotalSpace / 1024);
                partition.TotalSpace_MB = (partition.TotalSpace_KB / 1024);
                partition.TotalSpace_GB = (partition.TotalSpace_MB / 1024);

                if (partitionTable == null)
                    partitionTable = new List<PartitionInfo>();

                partitionTable.Add(partition);
                return true;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex);
            }
            return false;
        }
        #endregion

        #region ReadPartitionsFromTwoGbMaxExtentSparse

        /// <summary>
        /// This function returns the partitions listed in the MBR of a sparse extent, mapping their offsets through the grain table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPartitionsFromTwoGbMaxExtentSparse(SysReader SysReaderInstance, int index, ref byte[] dataBuffer, out List<PartitionInfo> partitionTable, PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended, ref int CurrentExtentNo, HostedSparseExtentHeader p_header)
        {
            // Walks the four 16-byte MBR entries in the first sector of the buffer. A protective
            // 0xEE entry hands the whole job to the GPT reader. No extended partition chain is
            // followed, and offsets are not checked against _partitionOffsets in this path.
            bool result = true;
            long currentPartitionDiskOffset = 0;
            long currentPartitionDiskOffsetInSector = 0;
            long currentPartitionLength = 0;
            int numberOfPartitions = 0;

            // 0x1C2 is the type byte of the first entry. Each entry is 16 bytes, so the index runs
            // 450, 466, 482 and 498 and stops at 514, the same four entries that the
            // numberOfPartitions limit allows.
            index += 0x01c2;
            partitionTable = null;

            try
            {
                if (_partitionOffsets == null)
                    _partitionOffsets = new HashSet<long>();

                #region Read all partition offset and length from MBR/EBR

                if (IsBootSignatureFound(ref dataBuffer))
                {
                    // The loop also ends at the first entry whose type byte equals
                    // FileSystemType.UnAllocated, so entries after an empty slot are never read.
                    while (index < dataBuffer.Length && dataBuffer[index] != (byte)FileSystemType.UnAllocated && index < 512)
                    {
                        try
                        {
                            if (numberOfPartitions > 3)
                                break;

                            // The _isStopGetFolderObjects flag lets a stop request end the scan
                            // between entries.
                            if (_isStopGetFolderObjects)
                                break;

                            {
                                if (dataBuffer[index] != (byte)FileSystemType.UnAllocated)
                                {
                                    int indexer = index;
                                    //check for partition as per the in the partition table.

                                    PartitionInfo partition = new PartitionInfo();
                                    partition.FileSystemType = (FileSystemType)dataBuffer[indexer];
                                    // Within an entry, the start sector sits 4 bytes after the
                                    // type byte and the sector count 4 bytes after that. Both are
                                    // little-endian 32-bit values.
                                    indexer += 4;

                                    currentPartitionDiskOffsetInSector = LittleEndianConverter.ToUInt32(dataBuffer, indexer);

                                    // MapSectors stores the file sector of the partition start in
                                    // OffsetInSectors. The next line turns that into a byte offset
                                    // within the extent file, and then OffsetInSectors is set back
                                    // to the virtual start sector.
                                    MapSectors(SysReaderInstance, ref partition, currentPartitionDiskOffsetInSector, numberOfPartitions, p_header);

                                    partition.Offset = partition.OffsetInSectors * 512;
                                    partition.OffsetInSectors = currentPartitionDiskOffsetInSector;
                                    currentPartitionDiskOffset = partition.Offset;

                                    indexer += 4;

                                    currentPartitionLength = LittleEndianConverter.ToUInt32(dataBuffer, indexer);
                                    // For example, 204800 sectors give a TotalSpace of 104857600
                                    // bytes, which is 102400 KB and 100 MB.
                                    partition.TotalSpace = currentPartitionLength * 512;

                                    partition.TotalSpace_KB = (partition.TotalSpace / 1024);
                                    partition.TotalSpace_MB = (partition.TotalSpace_KB / 1024);
                                    partition.TotalSpace_GB = (partition.TotalSpace_MB / 1024);

                                    nextPartitionDiskOffsetFromExtended = currentPartitionDiskOffsetInSector + currentPartitionLength;
                                    indexer += 4;

                                    if (partitionTable == null)
                                        partitionTable = new List<PartitionInfo>();

                                    if (IsValidPartitionOffset(currentPartitionDiskOffset, SysReaderInstance, partition))
                                    {
                                        partition.Offset = currentPartitionDiskOffset;
                                        partition.OffsetInSectors = currentPartitionDiskOffsetInSector;
                                    }

                                    // The 0xEE check runs before the add. On a GPT disk the list
                                    // becomes the GPT entries, and the protective entry itself is
                                    // never added.
                                    if (dataBuffer[index] == 0xEE)
                                    {
                                        LoggerInstance.Error("Partition Scheme : GPT");
                                        partitionTable = GetGPTEntries(SysReaderInstance, dataBuffer, p_header);

                                        return partitionTable != null && partitionTable.Count > 0;
                                    }

                                    partitionTable.Add(partition);

                                    result = true;

                                    // The end sector, virtual start plus length, is recorded once
                                    // in m_ListNextPartitionOffset, which is not cleared here. For
                                    // example, 2048 + 204800 gives 206848.
                                    nextPartitionDiskOffsetFromExtended = partition.OffsetInSectors + currentPartitionLength;

                                    if (m_ListNextPartitionOffset == null)
                                        m_ListNextPartitionOffset = new List<long>();

                                    if (!m_ListNextPartitionOffset.Contains(nextPartitionDiskOffsetFromExtended))
                                        m_ListNextPartitionOffset.Add(nextPartitionDiskOffsetFromExtended);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggerInstance.Error("Error Reading Partitions from MBR : " + ex);
                        }
                        finally
                        {
                            // The finally block advances to the next entry even when parsing the
                            // current one throws, so one bad entry does not stop the loop.
                            index += 16;
                        }
                        numberOfPartitions++;
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// This function returns list of all partitions after reading MBR and EBR.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadPartitionsFromMonolithicFlat(SysReader sysStorageReaderInstance, int index, ref byte[] dataBuffer, out List<PartitionInfo> partitionTable, PartitionInfo partitionInfo, long nextPartitionDiskOffsetFromExtended)
        {
            // Parses one MBR or EBR sector at the start of dataBuffer. partitionInfo is null for
            // the MBR; when it is given, entry offsets are relative to its sector. GPT and dynamic
            // disks are handed to their own readers, supported types are added once per byte
            // offset, and ReadExtendedPartitions then follows any extended chain.
            if (_partitionOffsets == null)
                _partitionOffsets = new HashSet<long>();

            bool result = true;
            long currentPartitionDiskOffset = 0;
            long currentPartitionDiskOffsetInSector = 0;
            long currentPartitionLength = 0;

            // The index starts at the first entry's type byte. The index < 512 bound allows only
            // the entries at 450, 466, 482 and 498.
            index += 0x01c2;
            partitionTable = null;
            try
            {
                #region Read all partition offset and length from MBR/EBR
                if (IsBootSignatureFound(ref dataBuffer))
                {
                    while (index < dataBuffer.Length && dataBuffer[index] != (byte)FileSystemType.UnAllocated && index < 512)
                    {
                        try
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }

                            {
                                if (dataBuffer[index] != (byte)FileSystemType.UnAllocated)
                                {
                                    //check for partition as per the in the partition table.

                                    PartitionInfo partition = new PartitionInfo();

                                    int indexer = index;
                                    partition.FileSystemType = (FileSystemType)dataBuffer[indexer];
                                    indexer += 4;

                                    currentPartitionDiskOffsetInSector = LittleEndianConverter.ToUInt32(dataBuffer, indexer);
                                    // Entry start sectors are relative. Adding
                                    // partitionInfo.OffsetInSectors makes them absolute; for
                                    // example, 63 in a table at sector 1000 gives 1063.
                                    currentPartitionDiskOffsetInSector += partitionInfo == null ? 0 : partitionInfo.OffsetInSectors;

                                    currentPartitionDiskOffset = currentPartitionDiskOffsetInSector * 512;

                                    indexer += 4;

                                    currentPartitionLength = LittleEndianConverter.ToUInt32(dataBuffer, indexer);
                                    partition.TotalSpace = currentPartitionLength * 512;

                                    partition.TotalSpace_KB = (partition.TotalSpace / 1024);
                                    partition.TotalSpace_MB = (partition.TotalSpace_KB / 1024);
                                    partition.TotalSpace_GB = (partition.TotalSpace_MB / 1024);

                                    nextPartitionDiskOffsetFromExtended = currentPartitionDiskOffsetInSector + currentPartitionLength;
                                    indexer += 4;

                                    if (partitionTable == null)
                                        partitionTable = new List<PartitionInfo>();

                                    //check for file system types in this region entry
                                    result = Enum.IsDefined(typeof(FileSystemType), partition.FileSystemType);

                                    if (!result)
                                    {
                                        partition.FileSystemType = FileSystemType.UnAllocated;
                                        byte[] bootsector = new byte[512];

                                        try
                                        {
                                            result = sysStorageReaderInstance.Read(out bootsector, currentPartitionDiskOffset, 512);
                                        }
                                        catch (Exception ex)
                                        {
                                            LoggerInstance.Error("Message: "+ ex.Message);
                                            LoggerInstance.Error("Inner Exception: " + ex.InnerException?.ToString());
                                        }
                                    }

                                    // Entries that fail IsValidPartitionOffset still get their
                                    // offsets and a RAW-Partition: label when the read worked,
                                    // unless they are DynamicMBR. If the read failed, they keep no
                                    // offsets.
                                    if (result && IsValidPartitionOffset(currentPartitionDiskOffset, sysStorageReaderInstance, partition))
                                    {
                                        partition.Offset = currentPartitionDiskOffset;
                                        partition.OffsetInSectors = currentPartitionDiskOffsetInSector;
                                    }
                                    else
                                    {
                                        if (result && partition.FileSystemType != FileSystemType.DynamicMBR)
                                        {
                                            partition.Offset = currentPartitionDiskOffset;
                                            partition.OffsetInSectors = currentPartitionDiskOffsetInSector;
                                            partition.PartitionLabel = "RAW-Partition:";
                                        }
                                    }

                                    if (partition.FileSystemType == FileSystemType.SCSIExtended)
                                        Extended13HBlock_OffsetInSector = partition.OffsetInSectors;

                                    // A protective 0xEE entry replaces the whole list with the GPT
                                    // entries and ends the parse without reading extended
                                    // partitions.
                                    if (dataBuffer[index] == 0xEE)
                                    {
                                        LoggerInstance.Error("Partition Scheme : GPT");
                                        partitionTable = GetGPTEntries(sysStorageReaderInstance, dataBuffer);

                                        return partitionTable != null && partitionTable.Count > 0;
                                    }                                    


                                    // A DynamicMBR entry likewise replaces the list with the
                                    // partitions from MBRDynamicReader.getDynamicPartition.
                                    if (partition.FileSystemType == FileSystemType.DynamicMBR)
                                    {
                                        LoggerInstance.Error("Partition Scheme : MBR Dynamic");
                                        partitionTable = MBRDynamicReader.getDynamicPartition(sysStorageReaderInstance);

                                        return partitionTable != null && partitionTable.Count > 0;
                                    }

                                    // Only the listed FAT, NTFS and extended type bytes enter the
                                    // table. Other types are logged and skipped, but their end
                                    // sector is still recorded below.
                                    if (dataBuffer[index] == (byte)FileSystemType.FAT16 ||
                                        dataBuffer[index] == (byte)FileSystemType.FAT ||
                                        dataBuffer[index] == (byte)FileSystemType.FAT16_2 ||
                                        dataBuffer[index] == (byte)FileSystemType.NTFS ||
                                        dataBuffer[index] == (byte)FileSystemType.SCSIExtended ||
                                        dataBuffer[index] == (byte)FileSystemType.Extended ||
                                        dataBuffer[index] == (byte)FileSystemType.FAT32 ||
                                        dataBuffer[index] == (byte)FileSystemType.ExtendFAT)
                                    {
                                        // A byte offset already in _partitionOffsets ends this
                                        // table's loop, so a chain that points back to a known
                                        // partition is not listed again.
                                        if (_partitionOffsets.Contains(partition.Offset))
                                        {
                                            break;
                                        }
                                        _partitionOffsets.Add(partition.Offset);
                                        partitionTable.Add(partition);
                                    }
                                    else
                                        LoggerInstance.Error("Unsupported File System Type ID : " + dataBuffer[index]);

                                    result = true;
                                    // The end sector is recorded once in m_ListNextPartitionOffset
                                    // for every non-empty entry, whether or not its type is
                                    // supported.
                                    nextPartitionDiskOffsetFromExtended = partition.OffsetInSectors + currentPartitionLength;

                                    if (m_ListNextPartitionOffset == null)
                                        m_ListNextPartitionOffset = new List<long>();

                                    if (!m_ListNextPartitionOffset.Contains(nextPartitionDiskOffsetFromExtended))
                                        m_ListNextPartitionOffset.Add(nextPartitionDiskOffsetFromExtended);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggerInstance.Error("Error Reading Partitions from MBR : " + ex);
                        }
                        finally
                        {
                            // This runs on every pass, including after a break or an exception, so
                            // the index always moves to the next 16-byte entry.
                            index += 16;
                        }
                    }
                }
                // ReadExtendedPartitions runs even when no boot signature was found. Its result
                // becomes this method's return value, replacing the loop's result.
                result = ReadExtendedPartitions(sysStorageReaderInstance, ref dataBuffer, ref partitionTable);
                #endregion
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }
        #endregion
    }
}
