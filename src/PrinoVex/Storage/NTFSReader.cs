using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    /// <summary>
    /// Reads an NTFS volume: the boot sector, and the MFT records either by walking $MFT through
    /// its own data runs (quick scan) or by their "FILE" signature anywhere in the partition
    /// (full scan). Node numbers are MFT record numbers; records not in use come out Deleted.
    /// Resident data is given as the absolute offset of its record (ReaderStream) and the offset
    /// of the data inside it (VMReaderStream); non-resident data as data runs.
    /// </summary>
    internal class NTFSReader : FileSystemReaderBase
    {
        #region Variables Declarations

        private const uint AttributeStandardInformation = 0x10;
        private const uint AttributeFileName = 0x30;
        private const uint AttributeVolumeName = 0x60;
        private const uint AttributeData = 0x80;
        private const uint AttributeEnd = 0xFFFFFFFF;
        private const int VolumeRecordNumber = 3;
        /// <summary>Bytes read at once by the full scan.</summary>
        private const int FormattedScanChunkSize = 1 << 20;
        /// <summary>File-name namespace of an 8.3 name only.</summary>
        private const byte DosNameSpace = 2;
        /// <summary>File-name namespace of a name that is both the long and the 8.3 name.</summary>
        private const byte Win32AndDosNameSpace = 3;
        /// <summary>Largest record size taken from a stray record's header.</summary>
        private const int MaxStrayRecordSize = 4096;

        /// <summary>Size of an MFT record in bytes, from the boot sector.</summary>
        private int _mftRecordSize;
        /// <summary>Absolute byte offset of MFT record 0.</summary>
        private long _mftOffset;

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NTFSReader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance) { }

        protected override string FileSystemName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return "NTFS"; }
        }

        #region Public Functions

        /// <summary>
        /// Reads the boot sector at the partition's offset (bytes per sector, sectors per
        /// cluster, MFT place and record size, size) and the volume label from $Volume.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo)
        {
            bool result = false;
            try
            {
                _currentPartitionInfo = currentPartitionInfo;
                long bytesPerSector, sectorsPerCluster;
                if (ReadBootSector(out bytesPerSector, out sectorsPerCluster))
                {
                    SetPartitionInformation(ref currentPartitionInfo, bytesPerSector, sectorsPerCluster, ReadVolumeLabel());
                    result = true;
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Quick scan: walks every record of $MFT, following $MFT's own data runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool NormalScan(FSReaderScanParams p_objScanParams)
        {
            bool result = false;
            try
            {
                BeginScan();
                List<DataRunAttribute> mftDataRuns;
                long mftSize;
                if (ReadBootSector(out _, out _) && ReadMFTDataRuns(out mftDataRuns, out mftSize))
                {
                    WalkMFT(mftDataRuns, mftSize);
                    result = !_isStopScan;
                }
                EndScan();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Full scan: finds MFT records anywhere in the partition by their "FILE" signature at
        /// record-size steps; the first record found under a number wins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool FormattedScan(FSReaderScanParams p_objScanParams)
        {
            bool result = false;
            try
            {
                BeginScan();
                if (ReadBootSector(out _, out _))
                {
                    HashSet<long> recordNumbersFound = new HashSet<long>();
                    long partitionSize = _currentPartitionInfo.TotalSpace;
                    for (long position = 0; position < partitionSize && !_isStopScan; position += FormattedScanChunkSize)
                    {
                        byte[] buffer;
                        if (!_sysStorageReaderInstance.Read(out buffer, _currentPartitionInfo.Offset + position, (int)Math.Min(FormattedScanChunkSize, partitionSize - position)))
                            break;
                        for (int index = 0; index + _mftRecordSize <= buffer.Length && !_isStopScan; index += _mftRecordSize)
                        {
                            if (buffer[index] != 'F' || buffer[index + 1] != 'I' || buffer[index + 2] != 'L' || buffer[index + 3] != 'E')
                                continue;
                            byte[] record = new byte[_mftRecordSize];
                            Array.Copy(buffer, index, record, 0, _mftRecordSize);
                            long recordNumber = BitConverter.ToUInt32(record, 0x2C);
                            if (!recordNumbersFound.Contains(recordNumber) && ProcessRecord(record, _currentPartitionInfo.Offset + position + index, recordNumber))
                                recordNumbersFound.Add(recordNumber);
                        }
                        ReportProgress(position + buffer.Length, partitionSize);
                    }
                    result = !_isStopScan;
                }
                EndScan();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Cross-format: parses the MFT record at an absolute offset (one an earlier NTFS volume
        /// left on the partition) into a SysFile or SysFolder; true when it is a valid record.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ProcessStrayFiles(long offset, out object item)
        {
            item = null;
            try
            {
                byte[] record;
                if (ReadStrayRecord(offset, out record))
                    item = ParseRecord(record, offset, BitConverter.ToUInt32(record, 0x2C));
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("MFT record at " + offset + ": " + ex.Message);
            }
            return item != null;
        }

        /// <summary>
        /// True when the item is $MFT's own record (0), whose data runs locate the whole MFT.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckForMFTOffset(object item)
        {
            SysFile file = item as SysFile;
            return file != null && file.FileID.FileNodeNumber == 0 && file.Name == "$MFT";
        }

        /// <summary>
        /// Cross-format: walks the MFT of an earlier volume from its $MFT record at an absolute
        /// offset (the MFT itself or its mirror), following that record's data runs, and raises
        /// what it holds as NormalScan does. The old boot sector may be overwritten: the record
        /// size comes from the record, the cluster size is the partition's BytesPerCluster
        /// (the caller sets it from DefaultAllocationSize).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartScan(long offset)
        {
            try
            {
                BeginScan();
                List<DataRunAttribute> mftDataRuns;
                long mftSize;
                _mftOffset = offset;
                if (ReadStrayRecord(offset, out _) && ReadMFTDataRuns(out mftDataRuns, out mftSize))
                    WalkMFT(mftDataRuns, mftSize);
                EndScan();
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
        }

        #endregion

        #region Record Parsing

        /// <summary>
        /// Undoes the update-sequence fix-up of a record: the last two bytes of every 512-byte
        /// block hold the update sequence number and their real value is in the update sequence
        /// array. False when the array does not fit or a block does not end with the number
        /// (a torn or foreign record).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ApplyFixUp(byte[] record)
        {
            int updateSequenceOffset = BitConverter.ToUInt16(record, 0x04);
            int updateSequenceCount = BitConverter.ToUInt16(record, 0x06);
            if (updateSequenceCount < 2 || (updateSequenceCount - 1) * 512 > record.Length || updateSequenceOffset + updateSequenceCount * 2 > record.Length)
                return false;
            for (int block = 1; block < updateSequenceCount; block++)
            {
                int blockEnd = block * 512 - 2;
                if (record[blockEnd] != record[updateSequenceOffset] || record[blockEnd + 1] != record[updateSequenceOffset + 1])
                    return false;
                record[blockEnd] = record[updateSequenceOffset + block * 2];
                record[blockEnd + 1] = record[updateSequenceOffset + block * 2 + 1];
            }
            return true;
        }

        /// <summary>
        /// Decodes a run list into (first cluster, cluster count) pairs. Each run starts with a
        /// byte whose low half is the size of the length and high half the size of the offset;
        /// the offset is signed and relative to the previous run's cluster. A run without an
        /// offset is sparse and gets cluster -1. A zero byte ends the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<KeyValuePair<long, long>> DecodeDataRuns(byte[] buffer, int offset, int end)
        {
            List<KeyValuePair<long, long>> runs = new List<KeyValuePair<long, long>>();
            long cluster = 0;
            while (offset < end && buffer[offset] != 0)
            {
                int lengthSize = buffer[offset] & 0x0F;
                int offsetSize = buffer[offset] >> 4;
                offset++;
                if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8 || offset + lengthSize + offsetSize > end)
                    break;
                long length = ReadLittleEndian(buffer, offset, lengthSize);
                offset += lengthSize;
                if (offsetSize == 0)
                {
                    runs.Add(new KeyValuePair<long, long>(-1, length));
                    continue;
                }
                // Sign-extend the relative offset from its highest byte.
                int shift = 64 - offsetSize * 8;
                cluster += (ReadLittleEndian(buffer, offset, offsetSize) << shift) >> shift;
                offset += offsetSize;
                runs.Add(new KeyValuePair<long, long>(cluster, length));
            }
            return runs;
        }

        /// <summary>
        /// Parses a record (not yet fixed up) into a SysFolder or SysFile: names from $FILE_NAME
        /// (the Win32/POSIX name, the DOS 8.3 one as ShortName), parent, times and attributes
        /// from $STANDARD_INFORMATION, sizes and data from the unnamed $DATA. Null for a record
        /// that is no file record, fails its fix-up, extends another record or has no name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal object ParseRecord(byte[] record, long recordOffset, long recordNumber)
        {
            if (record[0] != 'F' || record[1] != 'I' || record[2] != 'L' || record[3] != 'E' || !ApplyFixUp(record))
                return null;
            if ((BitConverter.ToUInt64(record, 0x20) & 0xFFFFFFFFFFFF) != 0)
                return null;
            int flags = BitConverter.ToUInt16(record, 0x16);
            int usedSize = (int)Math.Min(BitConverter.ToUInt32(record, 0x18), (uint)record.Length);

            string name = null, shortName = null;
            long parentNodeNumber = RootNodeNumber, actualSize = 0, sizeOnDisk = 0, dataOffset = 0;
            int attributes = 0;
            bool isDataResident = true, hasLongName = false;
            DateTime created = DateTime.MinValue, modified = DateTime.MinValue, lastAccess = DateTime.MinValue;
            List<DataRunAttribute> dataRuns = new List<DataRunAttribute>();

            int offset = BitConverter.ToUInt16(record, 0x14);
            while (offset + 0x18 <= usedSize)
            {
                uint type = BitConverter.ToUInt32(record, offset);
                int length = (int)BitConverter.ToUInt32(record, offset + 4);
                if (type == AttributeEnd || length < 0x18 || offset + length > usedSize)
                    break;
                bool isResident = record[offset + 8] == 0;
                bool isNamed = record[offset + 9] != 0;
                int valueOffset = offset + BitConverter.ToUInt16(record, offset + 0x14);
                if (type == AttributeStandardInformation && isResident)
                {
                    created = ToDateTime(record, valueOffset);
                    modified = ToDateTime(record, valueOffset + 0x08);
                    lastAccess = ToDateTime(record, valueOffset + 0x18);
                    attributes = BitConverter.ToInt32(record, valueOffset + 0x20);
                }
                else if (type == AttributeFileName && isResident)
                {
                    byte nameSpace = record[valueOffset + 0x41];
                    string fileName = Encoding.Unicode.GetString(record, valueOffset + 0x42, record[valueOffset + 0x40] * 2);
                    if (nameSpace == DosNameSpace || nameSpace == Win32AndDosNameSpace)
                        shortName = fileName;
                    // The first name is taken until a long (Win32 or POSIX) one comes.
                    if (!hasLongName)
                    {
                        name = fileName;
                        parentNodeNumber = (long)(BitConverter.ToUInt64(record, valueOffset) & 0xFFFFFFFFFFFF);
                        hasLongName = nameSpace != DosNameSpace;
                    }
                }
                else if (type == AttributeData && !isNamed)
                {
                    if (isResident)
                    {
                        dataOffset = valueOffset;
                        actualSize = sizeOnDisk = BitConverter.ToUInt32(record, offset + 0x10);
                    }
                    else
                    {
                        isDataResident = false;
                        if (BitConverter.ToUInt64(record, offset + 0x10) == 0)
                        {
                            sizeOnDisk = BitConverter.ToInt64(record, offset + 0x28);
                            actualSize = BitConverter.ToInt64(record, offset + 0x30);
                        }
                        foreach (KeyValuePair<long, long> run in DecodeDataRuns(record, offset + BitConverter.ToUInt16(record, offset + 0x20), offset + length))
                        {
                            // A sparse run has no clusters to read.
                            if (run.Key >= 0)
                                AddDataRun(dataRuns, _currentPartitionInfo.Offset + run.Key * _currentPartitionInfo.BytesPerCluster, run.Value * _currentPartitionInfo.BytesPerCluster);
                        }
                    }
                }
                offset += length;
            }
            if (name == null)
                return null;

            bool isDeleted = (flags & 0x01) == 0;
            if ((flags & 0x02) != 0)
            {
                SysFolder folder = NewFolder(recordNumber, parentNodeNumber, name);
                folder.ShortName = shortName;
                folder.Attributes = attributes;
                folder.Deleted = isDeleted;
                folder.Created = created;
                folder.Modified = modified;
                folder.LastAccess = lastAccess;
                return folder;
            }
            SysFile file = NewFile(recordNumber, parentNodeNumber, name);
            file.ShortName = shortName;
            file.Attributes = attributes;
            file.Deleted = isDeleted;
            file.Created = created;
            file.Modified = modified;
            file.LastAccess = lastAccess;
            file.ActualSize = actualSize;
            file.SizeOnDisk = sizeOnDisk;
            file.IsDataResident = isDataResident;
            file.ReaderStream = recordOffset;
            if (isDataResident)
                file.VMReaderStream = dataOffset;
            else
                file.VMReaderStream = dataRuns;
            return file;
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Parses one record and raises what it holds; the root's own record (5) is skipped, the
        /// root being raised by BeginScan. True when the record held a file or folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ProcessRecord(byte[] record, long recordOffset, long recordNumber)
        {
            object item = null;
            try
            {
                item = ParseRecord(record, recordOffset, recordNumber);
                if (item != null && recordNumber != RootNodeNumber)
                    RaiseItem(item);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("MFT record " + recordNumber + " at " + recordOffset + ": " + ex.Message);
            }
            return item != null;
        }

        /// <summary>
        /// Reads every record of $MFT through its data runs, numbering them in order, and raises
        /// what they hold.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WalkMFT(List<DataRunAttribute> mftDataRuns, long mftSize)
        {
            long recordCount = mftSize / _mftRecordSize;
            long recordNumber = 0;
            foreach (DataRunAttribute dataRun in mftDataRuns)
            {
                for (long position = 0; position + _mftRecordSize <= dataRun.ClusterLength && recordNumber < recordCount && !_isStopScan; position += _mftRecordSize)
                {
                    byte[] record;
                    long recordOffset = dataRun.VCNOffset + position;
                    if (_sysStorageReaderInstance.Read(out record, recordOffset, _mftRecordSize) && record.Length == _mftRecordSize)
                        ProcessRecord(record, recordOffset, recordNumber);
                    recordNumber++;
                    ReportProgress(recordNumber, recordCount);
                }
            }
        }

        /// <summary>
        /// Reads a record found without the boot sector; its size is the allocated size in its
        /// header (0x1C), which also becomes the record size of the walk.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadStrayRecord(long offset, out byte[] record)
        {
            record = null;
            byte[] header;
            if (!_sysStorageReaderInstance.Read(out header, offset, 0x20) || header.Length < 0x20)
                return false;
            int recordSize = BitConverter.ToInt32(header, 0x1C);
            if (recordSize < 512 || recordSize > MaxStrayRecordSize)
                return false;
            _mftRecordSize = recordSize;
            return _sysStorageReaderInstance.Read(out record, offset, recordSize) && record.Length == recordSize;
        }

        /// <summary>
        /// Reads the boot sector: geometry (BytesPerCluster, and TotalSpace where the partition
        /// table gave none), the size of an MFT record and the place of $MFT.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadBootSector(out long bytesPerSector, out long sectorsPerCluster)
        {
            bytesPerSector = sectorsPerCluster = 0;
            byte[] bootSector;
            if (!_sysStorageReaderInstance.Read(out bootSector, _currentPartitionInfo.Offset, 512) || bootSector.Length < 512 || Encoding.ASCII.GetString(bootSector, 3, 4) != "NTFS")
            {
                LoggerInstance.Error("No NTFS boot sector at " + _currentPartitionInfo.Offset);
                return false;
            }
            bytesPerSector = BitConverter.ToUInt16(bootSector, 0x0B);
            // Values above 0x80 give the cluster size in bytes as 2^(256 - value).
            sectorsPerCluster = bootSector[0x0D] <= 0x80 ? bootSector[0x0D] : (1L << (256 - bootSector[0x0D])) / Math.Max(1, bytesPerSector);
            long bytesPerCluster = bytesPerSector * sectorsPerCluster;
            if (bytesPerCluster <= 0)
                return false;
            _currentPartitionInfo.BytesPerCluster = bytesPerCluster;
            if (_currentPartitionInfo.TotalSpace <= 0)
                _currentPartitionInfo.TotalSpace = (BitConverter.ToInt64(bootSector, 0x28) + 1) * bytesPerSector;
            // A positive count is in clusters; a negative one gives the size as 2^-n bytes.
            sbyte clustersPerRecord = (sbyte)bootSector[0x40];
            _mftRecordSize = clustersPerRecord > 0 ? (int)(clustersPerRecord * bytesPerCluster) : 1 << -clustersPerRecord;
            _mftOffset = _currentPartitionInfo.Offset + BitConverter.ToInt64(bootSector, 0x30) * bytesPerCluster;
            return _mftRecordSize >= 512;
        }

        /// <summary>
        /// Reads $MFT's own record (0) for the data runs and the size of $MFT.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReadMFTDataRuns(out List<DataRunAttribute> dataRuns, out long mftSize)
        {
            dataRuns = null;
            mftSize = 0;
            byte[] record;
            SysFile mftFile = null;
            if (_sysStorageReaderInstance.Read(out record, _mftOffset, _mftRecordSize) && record.Length == _mftRecordSize)
                mftFile = ParseRecord(record, _mftOffset, 0) as SysFile;
            if (mftFile == null || mftFile.IsDataResident)
            {
                LoggerInstance.Error("No $MFT record at " + _mftOffset);
                return false;
            }
            dataRuns = mftFile.VMReaderStream as List<DataRunAttribute>;
            mftSize = mftFile.ActualSize;
            return true;
        }

        /// <summary>
        /// The volume label: $VOLUME_NAME of the $Volume record, found through $MFT's data runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadVolumeLabel()
        {
            List<DataRunAttribute> mftDataRuns;
            long mftSize;
            if (!ReadMFTDataRuns(out mftDataRuns, out mftSize))
                return null;
            long recordPosition = (long)VolumeRecordNumber * _mftRecordSize;
            foreach (DataRunAttribute dataRun in mftDataRuns)
            {
                if (recordPosition >= dataRun.ClusterLength)
                {
                    recordPosition -= dataRun.ClusterLength;
                    continue;
                }
                byte[] record;
                if (!_sysStorageReaderInstance.Read(out record, dataRun.VCNOffset + recordPosition, _mftRecordSize) || record.Length != _mftRecordSize || !ApplyFixUp(record))
                    return null;
                int usedSize = (int)Math.Min(BitConverter.ToUInt32(record, 0x18), (uint)record.Length);
                for (int offset = BitConverter.ToUInt16(record, 0x14); offset + 0x18 <= usedSize; offset += (int)BitConverter.ToUInt32(record, offset + 4))
                {
                    uint type = BitConverter.ToUInt32(record, offset);
                    if (type == AttributeEnd || BitConverter.ToUInt32(record, offset + 4) < 0x18)
                        break;
                    if (type == AttributeVolumeName && record[offset + 8] == 0)
                        return Encoding.Unicode.GetString(record, offset + BitConverter.ToUInt16(record, offset + 0x14), (int)BitConverter.ToUInt32(record, offset + 0x10));
                }
                break;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static long ReadLittleEndian(byte[] buffer, int offset, int size)
        {
            long value = 0;
            for (int index = 0; index < size; index++)
                value |= (long)buffer[offset + index] << (8 * index);
            return value;
        }

        /// <summary>
        /// An NTFS time (100 ns ticks since 1601, UTC); MinValue when out of range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DateTime ToDateTime(byte[] buffer, int offset)
        {
            long fileTime = BitConverter.ToInt64(buffer, offset);
            return fileTime >= 0 && fileTime <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(fileTime) : DateTime.MinValue;
        }

        #endregion
    }
}
