using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;
using Microsoft.Win32;
using PrinoVex.Storage;
using PrinoVex.Utils;
using PrinoVex.VMDKStorage;
using Utilities;
using StorageDAL;
using log4net;

namespace ReaderVMDK
{
    public partial class VMDKReader : TORTEZA.Storage.IStorageReader, System.IDisposable
    {
        #region Non Interface Methods
        /// <summary>
        /// Finds the partition in HKLM\SYSTEM\MountedDevices by disk signature and byte offset,
        /// then appends the volume's mount paths to PartitionLabel. Nothing changes when no value
        /// matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void LabelReading(TORTEZA.FileSystemItems.PartitionInfo currentPartitionInfo)
        {
            // Twelve bytes, laid out like the 12-byte values compared below: a 4-byte
            // little-endian disk signature at 0 and an 8-byte little-endian byte offset at 4.
            // Example: offset 1048576 is written as 00 00 10 00 00 00 00 00 in bytes 4–11.
            byte[] diskOffset = new byte[12];

            // Disk Signature!
            Utilities.LittleEndianWriter.WriteUInt32(diskOffset, 0, currentPartitionInfo.DiskSignature);

            // Offset is cast to ulong, so only a non-negative offset can match.
            Utilities.LittleEndianWriter.WriteUInt64(diskOffset, 4, (ulong)currentPartitionInfo.Offset);

            // Open the subkey; it is closed when the method returns.
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\MountedDevices");

            // Read all values in the sub key:
            foreach (string strValueName in key.GetValueNames())
            {
                // get lables of a partition 
                byte[] dataBuffer = key.GetValue(strValueName) as byte[];
                // Values of any other length or type are passed over; only 12-byte binary values
                // can equal diskOffset.
                if (dataBuffer != null && dataBuffer.Length == 12)
                {
                    // Compare Rest of the bytes for Offset!
                    if (ByteUtils.AreByteArraysEqual(dataBuffer, diskOffset))
                    {
                        // The disk signature and disk offset are same as
                        // what we are looking for! we got the logical name 
                        // i.e., C:\ or ?? or D:\ or E:\ and so on!
                        if (strValueName.StartsWith("\\??\\Volume"))
                        {
                            // The value name starts with the 10 characters \??\Volume, so what
                            // remains is the braced GUID text. Guid parses it, and ToString("B")
                            // puts the braces back to build \\?\Volume{guid}\ with the trailing
                            // backslash.
                            string actualVolumeName = strValueName.Substring(10);
                            Guid volumeGuid = new Guid(actualVolumeName);
                            String volumeName = string.Format("\\\\?\\Volume{0}\\", volumeGuid.ToString("B"));
                            string pathNames = new string('\0', 260);

                            uint size = 0;
                            bool bIsRetrieveDriveLetterSuccessful = DLLImportClass.GetVolumePathNamesForVolumeNameW(volumeName, pathNames, (uint)pathNames.Length, ref size);

                            //If Get volume paths failed, then may be the size is not sufficient!
                            if (bIsRetrieveDriveLetterSuccessful)
                            {
                                pathNames = pathNames.Substring(0, (int)size);
                                // Appends rather than replaces, so whatever PartitionLabel held
                                // before stays in front of the parenthesised paths.
                                currentPartitionInfo.PartitionLabel += "(" + pathNames + ")";
                            }
                            else
                            {
                                UInt16 ERROR_MORE_DATA = 234;
                                // When the first call fails with last error 234, it is repeated
                                // once with a buffer of the size the first call reported, and its
                                // paths are appended as above.
                                if (System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ERROR_MORE_DATA)
                                {
                                    pathNames = new string('\0', (int)size);
                                    bIsRetrieveDriveLetterSuccessful = DLLImportClass.GetVolumePathNamesForVolumeNameW(volumeName, pathNames, (uint)pathNames.Length, ref size);
                                    if (bIsRetrieveDriveLetterSuccessful)
                                        currentPartitionInfo.PartitionLabel += "(" + pathNames.Substring(0, (int)size) + ")";
                                }
                            }
                            // The search stops at the first matching value named \??\Volume.
                            // Matching values with other name prefixes are skipped, and the search
                            // goes on.
                            break;
                        }
                    }
                }
            } // for loop ends here!
        }

        // Add Something here for GUID Types and return that type as output!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Guid getPartitionTypeGuid(byte[] buffer, int offset)
        {
            // The first three GUID fields are read by BitConverter in host byte order, and the
            // last eight bytes are taken as they lie. Example: bytes 01 02 03 04 05 06 07 08 at
            // offset give the fields 0x04030201, 0x0605 and 0x0807. The buffer must hold offset +
            // 16 bytes.
            return new Guid(
                   BitConverter.ToUInt32(buffer, offset),
                   BitConverter.ToUInt16(buffer, offset + 4),
                   BitConverter.ToUInt16(buffer, offset + 6),
                   buffer[offset + 8],
                   buffer[offset + 9],
                   buffer[offset + 10],
                   buffer[offset + 11],
                   buffer[offset + 12],
                   buffer[offset + 13],
                   buffer[offset + 14],
                   buffer[offset + 15]
            );

        }

        // Read Boot Sector From the Partition!, only first 512 bytes of the parition!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ReadBootSector(PrinoVex.IO.SysReader SysReaderInstance, ref TORTEZA.FileSystemItems.PartitionInfo partitionInfo)
        {
            bool isRead = false;

            long dataOffset = partitionInfo.Offset;
            byte[] dataBuffer = null;

            // Since having 1 sector, only we are reading the offset value!
            isRead = SysReaderInstance.Read(out dataBuffer, dataOffset, 512);
            // Stored even when the read failed, so BootSector may be null or short.
            partitionInfo.BootSector = dataBuffer;
            if (isRead && dataBuffer != null && dataBuffer.Length == 512)
            {
                // Identify the Type of the FileSystem between FAT32 and NTFS!
                System.Nullable<TORTEZA.FileSystemItems.FileSystemType> type = GetFileSystemType(dataBuffer);
                // FileSystemType changes only when a known signature is found; otherwise the
                // earlier value stays.
                if (type.HasValue) partitionInfo.FileSystemType = type.Value;
            }
            // The return value reports the read, not whether a file system was recognised.
            return isRead;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int ObtainFileSystemTypeFromSignature(byte[] p_byteDataBuffer)
        {
            // Returns -1 when no signature matches. NTFS and exFAT share one code, and FAT16 is
            // tested before FAT32, the reverse of GetFileSystemType.
            int iSystemType = -1;
            // Indentify the file system type of the particular partition
            // it is required for us to show its partition info!
            if (IsNTFSSignatureFound(p_byteDataBuffer) ||
                            IsexFATSignatureFound(p_byteDataBuffer))
                iSystemType = (int)FileSystemType.NTFS;
            else if (IsFAT16SignatureFound(p_byteDataBuffer))
                iSystemType = (int)FileSystemType.FAT16;
            else if (IsFAT32SignatureFound(p_byteDataBuffer))
                iSystemType = (int)FileSystemType.FAT32;
            return iSystemType;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private long ObtainTotalSizeFromRecord(byte[] p_byteDataBuffer, TORTEZA.FileSystemItems.FileSystemType p_objSystemType)
        {
            // A null buffer, or any type other than NTFS, FAT32 and FAT16, returns 0.
            long lSize = 0;
            int iOffset = 0;
            if (p_byteDataBuffer != null)
            {
                // Identify the file system type of the particular partition
                // it is required for us to show its partition info!
                if (p_objSystemType == FileSystemType.NTFS)
                {
                    iOffset = 40;
                    lSize = BitConverter.ToInt64(p_byteDataBuffer, iOffset);
                    // One sector is added to the NTFS count at bytes 40–47 before scaling.
                    // Example: a stored 2097151 gives (2097151 + 1) × 512 = 1073741824 bytes.
                    lSize++;
                }
                else if (p_objSystemType == FileSystemType.FAT32)
                {
                    iOffset = 32;
                    // FAT counts at bytes 32–35 are read as a signed Int32, so stored values of
                    // 0x80000000 and above come out negative.
                    lSize = BitConverter.ToInt32(p_byteDataBuffer, iOffset);
                }
                else if (p_objSystemType == FileSystemType.FAT16)
                {
                    iOffset = 32;
                    lSize = BitConverter.ToInt32(p_byteDataBuffer, iOffset);
                    // A volume of fewer than 65536 sectors keeps its count in the 16-bit field at
                    // bytes 19-20 and leaves the 32-bit one zero.
                    if (lSize == 0)
                        lSize = BitConverter.ToUInt16(p_byteDataBuffer, 19);
                }
                // Every type is scaled by a fixed 512 bytes per sector, whatever sector size the
                // boot sector declares.
                lSize *= 512;
            }
            return lSize;
        }

        #region Compare Blocks
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private System.Nullable<TORTEZA.FileSystemItems.FileSystemType> GetFileSystemType(byte[] dataBuffer)
        {
            System.Nullable<TORTEZA.FileSystemItems.FileSystemType> type = null;
            // Tested in the order NTFS, FAT32, FAT16, exFAT, and the FAT16 signature yields
            // FAT16B. Returns null when none match. The buffer must hold at least 87 bytes.
            if (IsNTFSSignatureFound(dataBuffer)) type = FileSystemType.NTFS;
            else if (IsFAT32SignatureFound(dataBuffer)) type = FileSystemType.FAT32;
            else if (IsFAT16SignatureFound(dataBuffer)) type = FileSystemType.FAT16B;
            else if (IsexFATSignatureFound(dataBuffer)) type = FileSystemType.exFAT;
            return type;
        }

        // GD_AT_END!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private long DetectBootSector(ReaderVMDK.CoreVMDK.HostedSparseExtentHeader header)
        {
            // Uses the SysReaderInstance field rather than a parameter. Exceptions are swallowed,
            // so a failed or short read before result is set yields 0 rather than an error.
            long result = 0;
            try
            {
                long tableSector = header.GdOffset;
                byte[] dataBuffer = null;
                bool isRead = false;

                // GdOffset is a sector number. The first 4-byte entry at that sector is itself a
                // sector number, and the first 4-byte entry there is read in turn. Example:
                // GdOffset 21 reads at byte 10752 and gets 22, then reads at 11264 and gets 128,
                // and the method returns 65536. An entry of 0 returns 0.
                isRead = SysReaderInstance.Read(out dataBuffer, tableSector * 512, 4);
                tableSector = BitConverter.ToUInt32(dataBuffer, 0);

                isRead = SysReaderInstance.Read(out dataBuffer, tableSector * 512, 4);
                result = BitConverter.ToUInt32(dataBuffer, 0);
            }
            catch (System.Exception ex)
            {

            }
            return result * 512;
        }

        // NTFS Signature or not from Data Buffer mem stream! 
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsNTFSSignatureFound(byte[] dataBuffer)
        {
            bool result = false;
            // There is no null or length check, so the buffer must hold at least 7 bytes.
            if (dataBuffer[3] == 0x4E && dataBuffer[4] == 0x54 && dataBuffer[5] == 0x46 && dataBuffer[6] == 0x53)
                result = true;
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool IsexFATSignatureFound(byte[] dataBuffer)
        {
            bool result = false;
            // There is no null or length check, so the buffer must hold at least 8 bytes.
            if (dataBuffer[3] == 0x45 && dataBuffer[4] == 0x58 && dataBuffer[5] == 0x46 &&
                dataBuffer[6] == 0x41 && dataBuffer[7] == 0x54)
                result = true;
            return result;
        }

        // FAT32 Signature or not from Data Buffer mem stream! 
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsFAT32SignatureFound(byte[] dataBuffer)
        {
            bool result = false;
            // There is no null or length check, so the buffer must hold at least 87 bytes.
            if (dataBuffer[82] == 0x46 && dataBuffer[83] == 0x41 && dataBuffer[84] == 0x54 && dataBuffer[85] == 0x33 && dataBuffer[86] == 0x32)
                result = true;
            return result;
        }

        // is FAT 16 or note from mem
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsFAT16SignatureFound(byte[] dataBuffer)
        {
            bool result = false;
            // There is no null or length check, so the buffer must hold at least 59 bytes.
            if (dataBuffer[54] == 0x46 && dataBuffer[55] == 0x41 && dataBuffer[56] == 0x54 && dataBuffer[57] == 0x31 && dataBuffer[58] == 0x36)
                result = true;
            return result;
        }

        // Its impossible to say whether the partition is GPT or not based upon a single sector of 512 bytes of content!
        // So, we need to go for dual headed check!
        // GPT Check from the Heads (Primary head and the backup header)
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsGPTHeaderFound(byte[] dataBuffer)
        {
            bool result = false;
            // Bytes 512–519 are checked, so the buffer must span at least two 512-byte sectors.
            // The header is looked for at the start of the second sector.
            if (dataBuffer[512] == 0x45 && dataBuffer[513] == 0x46 && dataBuffer[514] == 0x49 && dataBuffer[515] == 0x20 &&
            dataBuffer[516] == 0x50 && dataBuffer[517] == 0x41 && dataBuffer[518] == 0x52 && dataBuffer[519] == 0x54)
                result = true;
            return result;
        }

        // We need to check whether the sector starts with 0's or not many times!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsValidGPTPartition(byte[] dataBuffer, int startIndex)
        {
            bool result = true;
            // Returns false only when all 16 bytes from startIndex are zero, which marks an empty
            // entry. startIndex + 16 must lie within the buffer.
            if (dataBuffer[startIndex + 0] == 0 && dataBuffer[startIndex + 1] == 0 && dataBuffer[startIndex + 2] == 0 &&
            dataBuffer[startIndex + 3] == 0 && dataBuffer[startIndex + 4] == 0 && dataBuffer[startIndex + 5] == 0 &&
            dataBuffer[startIndex + 6] == 0 && dataBuffer[startIndex + 7] == 0 && dataBuffer[startIndex + 8] == 0 &&
            dataBuffer[startIndex + 9] == 0 && dataBuffer[startIndex + 10] == 0 && dataBuffer[startIndex + 11] == 0 &&
            dataBuffer[startIndex + 12] == 0 && dataBuffer[startIndex + 13] == 0 && dataBuffer[startIndex + 14] == 0 &&
            dataBuffer[startIndex + 15] == 0)
                result = false;
            return result;
        }


        // it is extended or not!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsPartitionTypeExtended(TORTEZA.FileSystemItems.FileSystemType type)
        {
            bool result = false;
            if (type == TORTEZA.FileSystemItems.FileSystemType.Extended ||
            type == TORTEZA.FileSystemItems.FileSystemType.ExtendedLBA)
                result = true;
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsValidPartitionOffset(long startOffset, PrinoVex.IO.SysReader SysReaderInstance, TORTEZA.FileSystemItems.PartitionInfo currentPartitionInfo)
        {
            bool result = false;
            // Lets Read the File System type for the specified Starting offset!
            if (startOffset >= 0 && SysReaderInstance != null && SysReaderInstance.Size > startOffset)
            {
                byte[] dataBuffer = new byte[512];
                try
                {
                    result = SysReaderInstance.Read(out dataBuffer, startOffset, 512);
                    // The value returned reflects only the boot signature at bytes 510–511.
                    result = IsBootSignatureFound(ref dataBuffer);
                }
                catch (System.Exception ex)
                {
                }
                // BootSector is replaced only when the partition already has a file-system type
                // other than Default.
                if (currentPartitionInfo.FileSystemType != TORTEZA.FileSystemItems.FileSystemType.Default)
                {
                    currentPartitionInfo.BootSector = dataBuffer;
                }
            }
            return result;
        }
        #endregion

        #endregion


        #region Interface Methods
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsBootSignatureFound(ref byte[] dataBuffer)
        {
            bool result = false;
            if (dataBuffer != null && dataBuffer.Length >= 512)
            {
                // Bytes 510 and 511 must hold 0x55 and 0xAA, the standard boot-sector signature. A
                // null or shorter buffer gives false.
                if (dataBuffer[511] == 0xAA && dataBuffer[510] == 0x55)
                    result = true;
            }
            return result;
        }

        // the vmdk file is working with the 32 signature format, so we are using the 32 signature, According to the hex editor
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsVMDKFileSignatureFound(ref byte[] dataBuffer)
        {
            bool result = false;
            // At least 512 bytes are required, though only the first four are compared.
            if (dataBuffer != null && dataBuffer.Length >= 512)
            {
                if (dataBuffer[0] == 0x4B && dataBuffer[1] == 0x44 && dataBuffer[2] == 0x4D && dataBuffer[3] == 0x56)
                    result = true;
            }
            return result;
        }

        // VHD doesn't have extended partitions!
        // OS will not add any Extended partitions!
        // So, we just remove any extended partitions from the partition table!
        // like shown in the PQ tool, without the extended partition!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private List<PartitionInfo> RemoveAllExtendedPartitionsIfAny(List<PartitionInfo> partitionTable)
        {
            if (partitionTable == null) return null;
            // Returns a new list in the original order and leaves the input unchanged. Null gives
            // null, and an empty list gives an empty list.
            List<PartitionInfo> lstPartitions = new List<PartitionInfo>();

            for (int index = 0; index < partitionTable.Count; index++)
            {
                if (IsPartitionTypeExtended(partitionTable[index].FileSystemType))
                {
                    // we ignore extended partitions
                    continue;
                }
                lstPartitions.Add(partitionTable[index]);
            }
            return lstPartitions;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool Display(TORTEZA.FileSystemItems.PartitionInfo[] partitions)
        {
            bool bSuccess = false;
            int iPartitionCounter = 0;

            foreach (PartitionInfo currentPartitionInfo in partitions)
            {

                // A stop request ends logging, so iPartitionCounter counts only the partitions
                // logged.
                if (_isStopGetFolderObjects)
                {
                    break;
                }

                // Every line goes out at Error level, so it shows under any log4net threshold that
                // passes errors.
                LoggerInstance.Error("------------------------------------------------- Partition :  [" + iPartitionCounter++ + "]-------------------------------------------------");
                try
                {
                    //Section 1:
                    LoggerInstance.Error("FileSystemType     : " + System.Enum.GetName(typeof(TORTEZA.FileSystemItems.FileSystemType), currentPartitionInfo.FileSystemType));


                    //Section 2:
                    LoggerInstance.Error(" DeviceID            : " + currentPartitionInfo.DeviceID +
                    "\tDeviceMediaType : " + currentPartitionInfo.DeviceMediaType);

                    //Section 3:
                    LoggerInstance.Error(" DeviceModel         : " + currentPartitionInfo.DeviceModel +
                    "\tDeviceSize : " + currentPartitionInfo.DeviceSize.ToString());

                    //Section 4:
                    LoggerInstance.Error(" PartitionLabel      : " + currentPartitionInfo.PartitionLabel +
                    "\tPartitionLetter : " + currentPartitionInfo.PartitionLetter);

                    //Section 5:
                    LoggerInstance.Error(" PartitionOffset    : " + currentPartitionInfo.Offset.ToString() +
                    "\tPartitionTotalSpace : " + currentPartitionInfo.TotalSpace.ToString());

                    //Section 6:
                    LoggerInstance.Error(" SectorSize         : " + currentPartitionInfo.BytesPerSectors.ToString() +
                    "\tClusterSize : " + currentPartitionInfo.BytesPerCluster.ToString());

                    LoggerInstance.Error(" ReaderID           : " + currentPartitionInfo.PartitionID.ReaderId);

                    LoggerInstance.Error(" ReaderID           : " + currentPartitionInfo.PartitionGUID);

                    LoggerInstance.Error("----------------------------------------------------------------------------------------------------------");
                }
                catch (Exception ex)
                {
                    // A failure in one partition is logged, and the loop moves on to the next.
                    LoggerInstance.Error(ex.StackTrace);
                    LoggerInstance.Error(ex);
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// List of Partitions Found
        /// </summary>
        /// <param name="partitionTable"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool RaisePartitionFoundEvents(PartitionInfo[] partitionTable)
        {
            // Returns true for any non-empty array, even with no subscriber.
            bool result = false;
            if (partitionTable != null)
            {
                for (int partitionCounter = 0; partitionCounter < partitionTable.Length; partitionCounter++)
                {
                    if (ePartitionFound != null) ePartitionFound(partitionTable[partitionCounter]);
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Used for raising the Percentage values!
        /// </summary>
        /// <param name="Percent"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FileSystemReader_eUpdatePercent(int Percent)
        {
            if (eUpdatePercent != null)
            {
                eUpdatePercent(Percent);
            }
        }



        /// <summary>
        /// Folder Fork folder objects found event handling!
        /// </summary>
        /// <param name="objFolder">Send the folder objects to other module(s)</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void FileSystemReader_eFolderFoundEvent(TORTEZA.FileSystemItems.SysFolder objFolder)
        {
            if (eFolderFound != null)
            {
                // With no subscriber nothing happens, including the database insert. Deleted
                // folders are neither raised nor stored.
                if (!IsFolderDeleted(objFolder))
                {
                    eFolderFound(objFolder);
                    // Stored only while scanning and while _DALInstance.m_isDataBaseExists is
                    // false.
                    if (_scanningModeOn && _DALInstance.m_isDataBaseExists == false)
                        _DALInstance.Insert(objFolder, null);
                }

            }
        }

        /// <summary>
        /// File Fork file objects found event handling!
        /// </summary>
        /// <param name="objFile">Send the file objects to other module(s)</param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void FileSystemReader_eFileFoundEvent(TORTEZA.FileSystemItems.SysFile objFile)
        {
            if (eFileFound != null)
            {
                if (!IsFileDeleted(objFile))
                {
                    eFileFound(objFile);
                    if (_scanningModeOn && _DALInstance.m_isDataBaseExists == false)
                    {
                        // Each parent node number is recorded once; List.Contains makes this a
                        // linear search per file.
                        if (!_lstAllFolderContainsItem.Contains(objFile.FileID.ParentFolderID.FolderNodeNumber))
                        {
                            _lstAllFolderContainsItem.Add(objFile.FileID.ParentFolderID.FolderNodeNumber);
                        }
                        _DALInstance.Insert(objFile, null);
                    }
                }
            }
        }



        // Here it says that we have allot of $I Deleted File Entries and $R Recycled Entries!
        // so, we have to also check $I and $R belongs to the same Deleted $R - Changed R Node Numbers  
        // cahnged path of the entire sub folder and files corresponding to it! from ROOT!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ProcessIEntries()
        {
            bool isStatus = false;
            Dictionary<long, long> mappingINodeToRNodeNames = null;
            try
            {
                if (_allIFilesNodeNumbers != null)
                {
                    // Hide file entries will be handled!
                    // In the same root folder, there could be many RECYCLE.BIN folders! who want to user which one is a question!
                    foreach (long iNodeNumber in _allIFilesNodeNumbers)
                    {
                        // On a stop request, the pairs found so far are still renamed below.
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        // So, lets identify its SUCCESSOR RECYCLE.BIN - $R Entry!
                        if (_allRNodeNumbers != null)
                        {
                            foreach (long rNodeNumber in _allRNodeNumbers)
                            {
                                if (_isStopGetFolderObjects)
                                {
                                    break;
                                }

                                if (_allRecycleBinFolders != null && _allRecycleBinFolders.ContainsKey(rNodeNumber) && _allRecycleBinFiles.ContainsKey(iNodeNumber) &&
                                    IsEqual(_allRecycleBinFolders[rNodeNumber].Name, _allRecycleBinFiles[iNodeNumber].Name))
                                {
                                    if (mappingINodeToRNodeNames == null)
                                        mappingINodeToRNodeNames = new Dictionary<long, long>();
                                    mappingINodeToRNodeNames.Add(iNodeNumber, rNodeNumber);
                                    isStatus = true;
                                    break;
                                }
                                else if (_allRecycleBinFiles != null && _allRecycleBinFiles.ContainsKey(rNodeNumber) && _allRecycleBinFiles.ContainsKey(iNodeNumber) &&
                                    IsEqual(_allRecycleBinFiles[rNodeNumber].Name, _allRecycleBinFiles[iNodeNumber].Name))
                                {
                                    if (mappingINodeToRNodeNames == null)
                                        mappingINodeToRNodeNames = new Dictionary<long, long>();
                                    mappingINodeToRNodeNames.Add(iNodeNumber, rNodeNumber);
                                    isStatus = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Runs even when no pair was found, because it also reports every recycle-bin
                // folder and file. Its result replaces isStatus.
                isStatus = ChangeINameWithRName(mappingINodeToRNodeNames);
            }
            catch (System.Exception ex)
            {
                LoggerInstance.Error(ex.Message);
            }
            finally
            {
                // These collections are consumed once. They are cleared and nulled whether or not
                // matching succeeded, so a second call finds nothing.
                if (_allIFilesNodeNumbers != null) _allIFilesNodeNumbers.Clear();
                _allIFilesNodeNumbers = null;
                if (_allRNodeNumbers != null) _allRNodeNumbers.Clear();
                _allRNodeNumbers = null;
                if (_allRecycleBinFiles != null) _allRecycleBinFiles.Clear();
                _allRecycleBinFiles = null;
                if (_allRecycleBinFolders != null) _allRecycleBinFolders.Clear();
                _allRecycleBinFolders = null;
            }
            return isStatus;
        }

        // print all i file objects and R File objects!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ChangeINameWithRName(Dictionary<long, long> mappingINodeToRNodeNames)
        {
            bool isStatus = false;
            // so, we found the I Entry for which we need to get the name!
            Dictionary<long, RecycledBinChangedFolderClass> changedFolderNameAndPath = null;


            try
            {
                // Change the name of the deleted object with the Original Name!
                if (mappingINodeToRNodeNames != null)
                {
                    foreach (long iNodeNumber in mappingINodeToRNodeNames.Keys)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }


                        // Get the Original Deleted File Name from $I entry file object!
                        SysFile fileIEntry = _allRecycleBinFiles[iNodeNumber];
                        // isStatus is overwritten at each step, so the value returned comes from
                        // the last processing call.
                        isStatus = GetOriginalFileNameFromIFileEntryFromDeletedFile(fileIEntry);

                        if (isStatus && string.IsNullOrEmpty(fileIEntry.SavedFilePath) == false)
                        {
                            string[] filesFolders = fileIEntry.SavedFilePath.Split('\\');
                            // The path must contain at least one backslash. The last segment is
                            // taken as the original name, and a path ending in a backslash yields
                            // an empty name.
                            if (filesFolders != null && filesFolders.Length > 1)
                            {
                                // Example: a SavedFilePath of C:\Data\My Downloads gives My
                                // Downloads.
                                string strDeletedName = filesFolders[filesFolders.Length - 1];

                                // the map for the matched $I Names and $R Names and the unmatched $I and $R Entries!
                                if (_allRecycleBinFolders != null && _allRecycleBinFolders.ContainsKey(mappingINodeToRNodeNames[iNodeNumber]))
                                {
                                    // The record keeps the old and new name and path, so child
                                    // folders and files can have their paths rewritten later.
                                    RecycledBinChangedFolderClass ItemChanged = new RecycledBinChangedFolderClass();
                                    ItemChanged.FolderNodeNumber = mappingINodeToRNodeNames[iNodeNumber];
                                    ItemChanged.OlderSysFolderName = _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].Name;
                                    ItemChanged.OlderSysFolderPath = _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].FolderPath;
                                    ItemChanged.ChangedSysFolderName = _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].Name = strDeletedName;
                                    // PathSequence is keyed by node number, so the folder's own
                                    // segment also takes the new name.
                                    _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].PathSequence[mappingINodeToRNodeNames[iNodeNumber]] = strDeletedName;


                                    // Attach filename to the filepath!
                                    int index = _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].FolderPath.LastIndexOf(@"\");
                                    if (index != -1)
                                    {
                                        // Everything after the last backslash is replaced, so
                                        // X\$RAB12CD becomes X\My Downloads. A path with no
                                        // backslash keeps its old FolderPath and gets no change
                                        // record, even though Name has already changed.
                                        _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].FolderPath =
                                _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].FolderPath.Remove(index + 1);
                                        ItemChanged.ChangedSysFolderPath = _allRecycleBinFolders[mappingINodeToRNodeNames[iNodeNumber]].FolderPath += strDeletedName;
                                        if (changedFolderNameAndPath == null)
                                            changedFolderNameAndPath = new Dictionary<long, RecycledBinChangedFolderClass>();
                                        if (!changedFolderNameAndPath.ContainsKey(mappingINodeToRNodeNames[iNodeNumber]))
                                            changedFolderNameAndPath.Add(mappingINodeToRNodeNames[iNodeNumber], ItemChanged);
                                        isStatus = true;
                                    }
                                }
                                else if (_allRecycleBinFiles != null && _allRecycleBinFiles.ContainsKey(mappingINodeToRNodeNames[iNodeNumber]))
                                {
                                    // Renamed files get no change record; only folder renames are
                                    // carried into child paths.
                                    _allRecycleBinFiles[mappingINodeToRNodeNames[iNodeNumber]].Name = strDeletedName;
                                    // Attach filename to the filepath!
                                    int index = _allRecycleBinFiles[mappingINodeToRNodeNames[iNodeNumber]].FolderPath.LastIndexOf(@"\");
                                    if (index != -1)
                                    {
                                        _allRecycleBinFiles[mappingINodeToRNodeNames[iNodeNumber]].FolderPath =
                                            _allRecycleBinFiles[mappingINodeToRNodeNames[iNodeNumber]].FolderPath.Remove(index + 1);
                                        _allRecycleBinFiles[mappingINodeToRNodeNames[iNodeNumber]].FolderPath += strDeletedName;
                                        isStatus = true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Step 4: 
                // again we change the folders for all the F folders which has the changed parent folder!
                // Example: RECYCLE.BIN\Files\DIR\D1.txt, \DIR\skype.txt
                // Change DIR to My Downloads! Now, change the Paths and Blocks! which has DIR in its path!
                // RECYCLE.BIN\Files\My Downloads\D1.txt, \My Downloads\skype.txt!


                if (mappingINodeToRNodeNames != null)
                {
                    foreach (long iNodeNumber in mappingINodeToRNodeNames.Keys)
                    {
                        if (_isStopGetFolderObjects)
                        {
                            break;
                        }

                        if (_allRecycleBinFiles != null && _allRecycleBinFiles.ContainsKey(iNodeNumber))
                        {
                            // Remove ReadBlock from all the FilexEntries!
                            // while Importing or deleting the recycled bin entries from the ReadBlock dictionary, importing or deleting are not causing any problem, but
                            // the non removal of the data blocks from the dictionary causing to leave the memory with out getting freed!
                            SysFile file = _allRecycleBinFiles[iNodeNumber];
                            // The reader is found by the parent folder's ReaderID. Readers of any
                            // other type keep their entry.
                            TORTEZA.FileSystemReader.IFileSystemReader diskReader = GetFileSystemReaderFrom(file.FileID.ParentFolderID.ReaderID);
                            if (diskReader is NTFSReader)
                                (diskReader as NTFSReader).Remove(file.FileID);
                            else if (diskReader is FAT32Reader)
                                (diskReader as FAT32Reader).Remove(file.FileID);
                            else if (diskReader is FAT16Reader)
                                (diskReader as FAT16Reader).Remove(file.FileID);


                            // Deleted only while _DALInstance.m_isDataBaseExists is false, the
                            // same condition under which inserts are made.
                            if (_DALInstance.m_isDataBaseExists == false)
                            {
                                _DALInstance.Delete(file, null);
                            }
                            _allRecycleBinFiles.Remove(iNodeNumber);
                        }
                    }
                    mappingINodeToRNodeNames.Clear();
                }
                mappingINodeToRNodeNames = null;
                // Add Folders to the collection with changed Folder Paths!
                isStatus = ProcessingRecycledBinFolders(changedFolderNameAndPath);
                isStatus = ProcessPendingRecycledbinFolders();
                // Add Files to the collection with changed Folder Paths!
                isStatus = ProcessingRecycledBinFiles(changedFolderNameAndPath);


            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
            }

            return isStatus;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ProcessPendingRecycledbinFolders()
        {
            bool result = false;
            List<long> lstFolderIDsAdded = new List<long>();

            try
            {
                while (_allRecycleBinPendingFolders.Count > 0)
                {
                    // Each pass takes the last key in enumeration order. Dictionary gives no
                    // ordering guarantee, and ElementAt walks the keys every time.
                    long key = _allRecycleBinPendingFolders.Keys.ElementAt(_allRecycleBinPendingFolders.Count - 1);
                    SysFolder objFolder = _allRecycleBinPendingFolders[key];

                    // If Path Contains not in the ROOT! so all the parents are RECYCLEBIN like DIR\RECYCLEBIN\RECYCLEBIN?
                    if (lstFolderIDsAdded.Contains(objFolder.ParentFolderID))
                    {
                        // Walks up through pending parents to the highest one still pending and
                        // raises that folder instead.
                        while (_allRecycleBinPendingFolders.ContainsKey(objFolder.ParentFolderID))
                        {
                            objFolder = _allRecycleBinPendingFolders[objFolder.ParentFolderID];
                        }

                        lstFolderIDsAdded.Add(objFolder.FolderID.FolderNodeNumber);
                        if (eFolderFound != null) eFolderFound(objFolder);
                        if (_scanningModeOn && _DALInstance.m_isDataBaseExists == false)
                            _DALInstance.Insert(objFolder, null);
                        // Keys equal FolderID.FolderNodeNumber, as added in
                        // ProcessingRecycledBinFolders, so this removes exactly the folder just
                        // raised. Each pass removes one entry, which is what ends the loop.
                        _allRecycleBinPendingFolders.Remove(objFolder.FolderID.FolderNodeNumber);
                    }
                    else
                    {
                        lstFolderIDsAdded.Add(objFolder.FolderID.FolderNodeNumber);
                        if (eFolderFound != null) eFolderFound(objFolder);
                        if (_scanningModeOn && _DALInstance.m_isDataBaseExists == false)
                            _DALInstance.Insert(objFolder, null);
                        _allRecycleBinPendingFolders.Remove(objFolder.FolderID.FolderNodeNumber);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // An exception ends the pass; it is logged, and folders still pending are not
                // reported.
                LoggerInstance.Error(ex);
                result = false;
            }
            return result;
        }

        // After changing the file name of appropriate $I to $R Entries, then we will add the file objects ot the given collection!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ProcessingRecycledBinFolders(Dictionary<long, RecycledBinChangedFolderClass> changedFolderNameAndPath)
        {
            bool result = true;
            // Tell the user that folders are found and how much is that folder is populated at the folder path!
            if (_allRecycleBinFolders != null && _allRecycleBinFolders.Count > 0)
            {
                // List maintains the Child folders - so if the list contains a path with the child folder, then
                // the child fodler will be starting with the parent folder! which is not acceptable for our insertion
                // we should skip the folders - but store the data to the DB so we gona implement this way! 
                // Instead of Directly sending the folders to be populated in the object manager!

                while (_allRecycleBinFolders.Count > 0)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    long key = _allRecycleBinFolders.Keys.ElementAt(_allRecycleBinFolders.Keys.Count - 1);
                    SysFolder objFolder = _allRecycleBinFolders[key];

                    if (changedFolderNameAndPath != null)
                    {
                        foreach (long nodeNo in changedFolderNameAndPath.Keys)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }

                            // file path contains the changed path then our folder name and folder path is also needed to be changed!
                            if (objFolder.FolderPath.Contains(changedFolderNameAndPath[nodeNo].OlderSysFolderPath))
                            {
                                if (objFolder.PathSequence.ContainsKey(nodeNo))
                                    objFolder.PathSequence[nodeNo] = changedFolderNameAndPath[nodeNo].ChangedSysFolderName;
                                objFolder.FolderPath = objFolder.FolderPath.Replace(changedFolderNameAndPath[nodeNo].OlderSysFolderPath, changedFolderNameAndPath[nodeNo].ChangedSysFolderPath);
                            }
                        }
                    }
                    // It can also be used as showfoldercontent!
                    if (_allRecycleBinPendingFolders == null) _allRecycleBinPendingFolders = new Dictionary<long, SysFolder>();
                    // Keyed by FolderNodeNumber; Add throws if that number is already pending.
                    _allRecycleBinPendingFolders.Add(objFolder.FolderID.FolderNodeNumber, objFolder);
                    _allRecycleBinFolders.Remove(key);
                }
            }
            // Nulled even after a stop request, so folders not yet moved to the pending list are
            // dropped.
            _allRecycleBinFolders = null;
            return result;
        }

        // After changing the file name of appropriate $I to $R Entries, then we will add the file objects ot the given collection!
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool ProcessingRecycledBinFiles(Dictionary<long, RecycledBinChangedFolderClass> changedFolderNameAndPath)
        {
            bool result = true;
            // Tell the user that folders are found and how much is that folder is populated at the folder path!
            if (_allRecycleBinFiles != null && _allRecycleBinFiles.Count > 0)
            {
                while (_allRecycleBinFiles.Count > 0)
                {
                    if (_isStopGetFolderObjects)
                    {
                        break;
                    }

                    long key = _allRecycleBinFiles.Keys.ElementAt(_allRecycleBinFiles.Keys.Count - 1);
                    SysFile objFile = _allRecycleBinFiles[key];

                    if (changedFolderNameAndPath != null)
                    {
                        foreach (long nodeNo in changedFolderNameAndPath.Keys)
                        {
                            if (_isStopGetFolderObjects)
                            {
                                break;
                            }

                            // file path contains the changed path then our folder name and folder path is also needed to be changed!
                            // DIR\RECYCLE.BIN\A1.txt
                            // DIR\My Downloads\A1.txt
                            if (objFile.FolderPath.Contains(changedFolderNameAndPath[nodeNo].OlderSysFolderPath))
                            {
                                objFile.FolderPath = objFile.FolderPath.Replace(changedFolderNameAndPath[nodeNo].OlderSysFolderPath, changedFolderNameAndPath[nodeNo].ChangedSysFolderPath);
                            }
                        }
                    }
                    // Active!
                    if (eFileFound != null) eFileFound(objFile);
                    if (_scanningModeOn && _DALInstance.m_isDataBaseExists == false)
                    {
                        if (!_lstAllFolderContainsItem.Contains(objFile.FileID.ParentFolderID.FolderNodeNumber))
                            _lstAllFolderContainsItem.Add(objFile.FileID.ParentFolderID.FolderNodeNumber);
                        _DALInstance.Insert(objFile, null);
                    }
                    _allRecycleBinFiles.Remove(key);
                }
            }
            // This is the caller's dictionary, so clearing it here empties it for the caller too.
            // This must be the last pass that uses it.
            if (changedFolderNameAndPath != null) changedFolderNameAndPath.Clear();
            changedFolderNameAndPath = null;
            // Nulled even after a stop request, which drops files not yet reported.
            _allRecycleBinFiles = null;
            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsEqual(string rName, string iFileName)
        {
            // A name of two characters or fewer matches anything, and a stop request leaves result
            // as it stands.
            bool result = true;
            // remove the first two letters!
            for (int index = 2; index < rName.Length; index++)
            {
                if (_isStopGetFolderObjects)
                {
                    break;
                }

                char rChar = rName[index];
                char iChar = iFileName[index];

                // If any of the char mismatched, then we cannot say both are same!
                if (!rChar.ToString().Equals(iChar.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    result = false;
                    break;
                }
            }
            // If the comparision is same for all characters after the first two!, then we can say, that they belong to 
            // the same file! so the Raw Node numbers and Deleted File name!$I and $R Entry!
            return result;
        }

        /// <summary>
        /// bether to view thier will be more than one $I and $R Entries in the given folder in all the path! so we need to track
        /// the sucessor $I and $R! for matching & extracting the ordinal file name as it was before deletion! Gettting File Name of the deleted object!
        /// $R* file is the form of the code RVVVVVV where R is a constant character, and VVVVVV is a random string.It contains the source
        /// file's content.$I* file is the form of the code IVVVVVV where I is a constant character, and VVVVVV is a random string.
        /// It contains the source file's date,size,and original path.
        /// </summary>
        /// <param name="currentIFile"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool GetOriginalFileNameFromIFileEntryFromDeletedFile(SysFile currentIFile)
        {
            bool result = true;
            string name = null;
            byte[] saveFile = null;
            try
            {
                // Clear the buffer!
                SysFileIOMonitor.Instance().Reset();
                // if Zero byte file, then do not read the contents!
                if (!(currentIFile.ActualSize > 0)) return false;

                // Read the FileName From the Header of $I* FileSystem entry! Full path names
                int bytesRead = Read(currentIFile.FileID, out saveFile, 0, 0, currentIFile.FolderPath);

                // When Read returns -1, the method returns with result still true and
                // SavedFilePath unset. The caller's IsNullOrEmpty check then skips the entry.
                if (bytesRead == -1) return result;
                name = Encoding.Unicode.GetString(saveFile, 24, saveFile.Length - 24);
                name = name.TrimEnd('\0');

                // in Vista and W7, the deleted contents will not be copied fully
                // IF FILE was not copied fully at the time of deleting, then output will be NULL. So break the loop and move to the next file!
                if (string.IsNullOrEmpty(name)) result = false;

                // Set even when name is empty, in which case false is returned.
                currentIFile.SavedFilePath = name;

            }
            catch (System.Exception ex)
            {
                // An exception leaves result true. SavedFilePath may be unset, which the caller's
                // check covers.
                LoggerInstance.Error(ex);
            }
            return result;
        }
        #endregion
    }
}
