/*
 * Searches the disk image for boot sectors at offsets reported by scanner tasks, and lists each
 * new one as a partition. ScanforDeletedPartition opens the first extent, starts
 * concurentlyProcessMarkers as the single consumer task, then calls concurentlyReadingMarkers,
 * which splits the image into equal byte ranges and runs one ConcurrentlySearchMarkers scanner per
 * range. Scanners and consumer share four static offset queues, one per file system type. The
 * producer marks every queue complete in its finally block, and that is the only way the
 * consumer's loop can end. The partitions this search added then go to
 * ReadPartitionPartialInformation, and the whole list replaces _partitionTable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.CompilerServices;
using TORTEZA.FileSystemItems;
using TORTEZA.FileSystemReader;
using TORTEZA.Storage;

namespace ReaderVMDK
{
    public partial class VMDKReader : IStorageReader
    {
        /// <summary>
        /// Consumer loop. Each pass takes at most one offset from each of the four queues in turn,
        /// so no type waits behind another. The loop breaks only when all four queues report
        /// IsCompleted. Until then it keeps polling, also while every queue is momentarily empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void concurentlyProcessMarkers(ref List<PartitionInfo> f_partitionTableList)
        {
            while (true)
            {
                // The try sits inside the loop, so an exception while handling one offset is
                // logged and the next pass still runs; one unreadable sector does not end the
                // search.
                try
                {
                    if (ConcurrentlySearchMarkers.m_NTFSOffset.IsCompleted &&
                    ConcurrentlySearchMarkers.m_FAT16Offset.IsCompleted && ConcurrentlySearchMarkers.m_FAT32Offset.IsCompleted &&
                    ConcurrentlySearchMarkers.m_exFATOffset.IsCompleted)
                    {
                        break;
                    }
                    #region NTFS
                    if (!ConcurrentlySearchMarkers.m_NTFSOffset.IsCompleted)
                    {
                        // Take runs only after Count shows an item. With a single consumer, that
                        // item is still there, so the loop never blocks on one empty queue while
                        // the others hold offsets.
                        if (ConcurrentlySearchMarkers.m_NTFSOffset.Count > 0)
                        {
                            long f_partitionoffset = ConcurrentlySearchMarkers.m_NTFSOffset.Take();
                            byte[] NTFSBytes = null;

                            // An offset that is already in the list, whether from an earlier disk
                            // or from an earlier marker, is skipped before any read.
                            if (f_partitionTableList.Any(item => item.Offset == f_partitionoffset) == false)
                            {
                                // Reads 512 bytes starting at the marker offset; these bytes
                                // become BootSector below and feed both the size and the id.
                                SysReaderInstance.Read(out NTFSBytes, f_partitionoffset, 512);

                                // The id is four bytes at byte 72, turned into a UInt32 with the
                                // machine's byte order and printed as uppercase hex without
                                // leading zeros. On a little-endian machine, bytes 78 56 34 12
                                // give "12345678", and bytes 0A 00 00 00 give "A".
                                string partitionId = BitConverter.ToUInt32(NTFSBytes, 72).ToString("X");
                                PartitionInfo partitionInfo = new PartitionInfo();
                                partitionInfo.Offset = f_partitionoffset;
                                partitionInfo.FileSystemType = FileSystemType.NTFS;
                                partitionInfo.TotalSpace = ObtainTotalSizeFromRecord(NTFSBytes, partitionInfo.FileSystemType);
                                // Each larger unit is derived from the previous one by dividing by
                                // 1024, not from TotalSpace directly.
                                partitionInfo.TotalSpace_KB = (partitionInfo.TotalSpace / 1024);
                                partitionInfo.TotalSpace_MB = partitionInfo.TotalSpace_KB / 1024;
                                partitionInfo.TotalSpace_GB = partitionInfo.TotalSpace_MB / 1024;
                                partitionInfo.BootSector = NTFSBytes;
                                // The PartitionId pairs the hex id with the offset written in
                                // decimal.
                                partitionInfo.PartitionID = new PartitionId(partitionId, partitionInfo.Offset.ToString());

                                // A sector that fails IsBootSignatureFound is dropped here, after
                                // the PartitionInfo was built, so nothing is added for it.
                                if (IsBootSignatureFound(ref NTFSBytes))
                                {
                                    // isNewPartition ends true unless an entry of the list has the same
                                    // ReaderId.
                                    bool isNewPartition = true;
                                    // Entries with a null PartitionID are passed over and never
                                    // count as a match.
                                    foreach (PartitionInfo obj in f_partitionTableList)
                                    {
                                        if (obj.PartitionID != null)
                                        {
                                            if (obj.PartitionID.ReaderId == partitionId)
                                            {
                                                isNewPartition = false;
                                                break;
                                            }
                                            else
                                                isNewPartition = true;
                                        }

                                    }

                                    if (isNewPartition == true)
                                    {
                                        if (f_partitionTableList == null)
                                            f_partitionTableList = new List<PartitionInfo>();

                                        // An id of "0" means all four id bytes were zero; such a
                                        // sector is not added even when it passed the signature
                                        // check.
                                        if (partitionId != "0")
                                            f_partitionTableList.Add(partitionInfo);
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    #region FAT16
                    // Same steps as the NTFS block, with FAT16 as the type; only the position of
                    // the id bytes differs.
                    if (!ConcurrentlySearchMarkers.m_FAT16Offset.IsCompleted)
                    {
                        if (ConcurrentlySearchMarkers.m_FAT16Offset.Count > 0)
                        {
                            long f_partitionoffset = ConcurrentlySearchMarkers.m_FAT16Offset.Take();
                            byte[] F16Bytes = null;

                            if (f_partitionTableList.Any(item => item.Offset == f_partitionoffset) == false)
                            {
                                SysReaderInstance.Read(out F16Bytes, f_partitionoffset, 512);

                                // For FAT16 the id is read from the four bytes at byte 39.
                                string partitionId = BitConverter.ToUInt32(F16Bytes, 39).ToString("X");
                                PartitionInfo partitionInfo = new PartitionInfo();
                                partitionInfo.Offset = f_partitionoffset;
                                partitionInfo.FileSystemType = FileSystemType.FAT16;
                                partitionInfo.TotalSpace = ObtainTotalSizeFromRecord(F16Bytes, partitionInfo.FileSystemType);
                                partitionInfo.TotalSpace_KB = (partitionInfo.TotalSpace / 1024);
                                partitionInfo.TotalSpace_MB = partitionInfo.TotalSpace_KB / 1024;
                                partitionInfo.TotalSpace_GB = partitionInfo.TotalSpace_MB / 1024;
                                partitionInfo.BootSector = F16Bytes;
                                partitionInfo.PartitionID = new PartitionId(partitionId, partitionInfo.Offset.ToString());

                                if (IsBootSignatureFound(ref F16Bytes))
                                {
                                    bool isNewPartition = true;
                                    foreach (PartitionInfo obj in f_partitionTableList)
                                    {
                                        if (obj.PartitionID != null)
                                        {
                                            if (obj.PartitionID.ReaderId == partitionId)
                                            {
                                                isNewPartition = false;
                                                break;
                                            }
                                            else
                                                isNewPartition = true;
                                        }

                                    }

                                    if (isNewPartition == true)
                                    {

                                        if (f_partitionTableList == null)
                                            f_partitionTableList = new List<PartitionInfo>();

                                        if (partitionId != "0")
                                            f_partitionTableList.Add(partitionInfo);
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    #region FAT32
                    // Same steps again for FAT32 markers.
                    if (!ConcurrentlySearchMarkers.m_FAT32Offset.IsCompleted)
                    {
                        if (ConcurrentlySearchMarkers.m_FAT32Offset.Count > 0)
                        {
                            long f_partitionoffset = ConcurrentlySearchMarkers.m_FAT32Offset.Take();
                            byte[] F32Bytes = null;

                            if (f_partitionTableList.Any(item => item.Offset == f_partitionoffset) == false)
                            {
                                SysReaderInstance.Read(out F32Bytes, f_partitionoffset, 512);

                                // For FAT32 the id comes from the four bytes at byte 67.
                                string partitionId = BitConverter.ToUInt32(F32Bytes, 67).ToString("X");
                                PartitionInfo partitionInfo = new PartitionInfo();
                                partitionInfo.Offset = f_partitionoffset;
                                partitionInfo.FileSystemType = FileSystemType.FAT32;
                                partitionInfo.TotalSpace = ObtainTotalSizeFromRecord(F32Bytes, partitionInfo.FileSystemType);
                                partitionInfo.TotalSpace_KB = (partitionInfo.TotalSpace / 1024);
                                partitionInfo.TotalSpace_MB = partitionInfo.TotalSpace_KB / 1024;
                                partitionInfo.TotalSpace_GB = partitionInfo.TotalSpace_MB / 1024;
                                partitionInfo.BootSector = F32Bytes;
                                partitionInfo.PartitionID = new PartitionId(partitionId, partitionInfo.Offset.ToString());

                                if (IsBootSignatureFound(ref F32Bytes))
                                {
                                    bool isNewPartition = true;
                                    foreach (PartitionInfo obj in f_partitionTableList)
                                    {
                                        if (obj.PartitionID != null)
                                        {
                                            if (obj.PartitionID.ReaderId == partitionId)
                                            {
                                                isNewPartition = false;
                                                break;
                                            }
                                            else
                                                isNewPartition = true;
                                        }

                                    }

                                    if (isNewPartition == true)
                                    {
                                        if (f_partitionTableList == null)
                                            f_partitionTableList = new List<PartitionInfo>();

                                        if (partitionId != "0")
                                            f_partitionTableList.Add(partitionInfo);
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    #region exFAT
                    // Same steps again for exFAT markers, the last queue checked in each pass.
                    if (!ConcurrentlySearchMarkers.m_exFATOffset.IsCompleted)
                    {
                        if (ConcurrentlySearchMarkers.m_exFATOffset.Count > 0)
                        {
                            long f_partitionoffset = ConcurrentlySearchMarkers.m_exFATOffset.Take();
                            byte[] exFATBytes = null;

                            if (f_partitionTableList.Any(item => item.Offset == f_partitionoffset) == false)
                            {
                                SysReaderInstance.Read(out exFATBytes, f_partitionoffset, 512);

                                // For exFAT the id comes from the four bytes at byte 100.
                                string partitionId = BitConverter.ToUInt32(exFATBytes, 100).ToString("X");
                                PartitionInfo partitionInfo = new PartitionInfo();
                                partitionInfo.Offset = f_partitionoffset;
                                partitionInfo.FileSystemType = FileSystemType.EXFAT;
                                partitionInfo.TotalSpace = ObtainTotalSizeFromRecord(exFATBytes, partitionInfo.FileSystemType);
                                partitionInfo.TotalSpace_KB = (partitionInfo.TotalSpace / 1024);
                                partitionInfo.TotalSpace_MB = partitionInfo.TotalSpace_KB / 1024;
                                partitionInfo.TotalSpace_GB = partitionInfo.TotalSpace_MB / 1024;
                                partitionInfo.BootSector = exFATBytes;
                                partitionInfo.PartitionID = new PartitionId(partitionId, partitionInfo.Offset.ToString());

                                if (IsBootSignatureFound(ref exFATBytes))
                                {
                                    bool isNewPartition = true;
                                    foreach (PartitionInfo obj in f_partitionTableList)
                                    {
                                        if (obj.PartitionID != null)
                                        {
                                            if (obj.PartitionID.ReaderId == partitionId)
                                            {
                                                isNewPartition = false;
                                                break;
                                            }
                                            else
                                                isNewPartition = true;
                                        }

                                    }

                                    if (isNewPartition == true)
                                    {
                                        if (f_partitionTableList == null)
                                            f_partitionTableList = new List<PartitionInfo>();

                                        if (partitionId != "0")
                                            f_partitionTableList.Add(partitionInfo);
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                }
                catch (Exception ex)
                {
                    // The stack trace and then the message are logged, and the while loop goes on
                    // with its next pass.
                    LoggerInstance.Error(ex.StackTrace);
                    LoggerInstance.Error(ex.Message);
                }
            }
        }

        /// <summary>
        /// Producer side: it starts the scanners, waits for all of them, then closes the four
        /// queues. It runs on the thread of ScanforDeletedPartition and returns only after every
        /// scanner has ended.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void concurentlyReadingMarkers()
        {
            // One scan task is started per unit of ItemConcurrency, and the image is split into
            // that many ranges.
            int threadCount = PrinoVex.Storage.Common.ItemConcurrency;
            Task[] allTasks = new Task[threadCount];
            var end = SysReaderInstance.Size;
            long start = 0;
            // Example: with Size 1000 and 4 tasks, each range is 250 bytes. A scanner reads from
            // its start up to its end, not the end itself: the ranges are 0–250, 250–500, 500–750
            // and 750–1000.
            var eachThreadGetBytes = end / threadCount;
            // Ranges come from integer division. With Size 1003 and 4 tasks, each range is still
            // 250 bytes, and the last one ends at 1000.
            var eachThreadEnd = eachThreadGetBytes;
            try
            {
                for (int i = 0; i < threadCount; i++)
                {
                    // Each task gets its own scanner object holding its range and the image's file
                    // name. The scanner is created inside the loop, so each lambda captures a
                    // different instance.
                    ConcurrentlySearchMarkers f_concurrentlyScan = new ConcurrentlySearchMarkers();
                    // End and start are copied into the scanner's fields before the task starts,
                    // so the later changes to start and eachThreadEnd do not reach a running
                    // scanner.
                    f_concurrentlyScan.m_EndOffset = eachThreadEnd;
                    f_concurrentlyScan.m_StartOffset = start;
                    f_concurrentlyScan.m_FilePath = SysReaderInstance.GetFileName();
                    CancellationTokenSource f_cancelToken = new CancellationTokenSource();
                    // The task is created with new Task and started on the next lines, after it
                    // has been stored in allTasks, so WaitAll sees every started task.
                    Task objTask = new Task(() => f_concurrentlyScan.ReadPartitionMarker(f_cancelToken));
                    allTasks[i] = objTask;
                    objTask.Start();
                    // The next range starts where this range ends.
                    start = eachThreadEnd;
                    eachThreadEnd = eachThreadEnd + eachThreadGetBytes;
                }

                // CompleteAdding must wait until every scanner has finished. Otherwise the
                // consumer could see a queue as completed while offsets are still being added to
                // it. WaitAll throws once every task has ended if one of them failed.
                Task.WaitAll(allTasks);
            }
            catch (Exception ex)
            {
                // Scanner failures arrive here through WaitAll and are only logged; the finally
                // block still closes the queues.
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex.Message);
            }
            finally
            {
                // This is what lets the consumer's IsCompleted checks become true so its loop can
                // end, also when a scanner failed.
                ConcurrentlySearchMarkers.m_NTFSOffset.CompleteAdding();
                ConcurrentlySearchMarkers.m_FAT16Offset.CompleteAdding();
                ConcurrentlySearchMarkers.m_FAT32Offset.CompleteAdding();
                ConcurrentlySearchMarkers.m_exFATOffset.CompleteAdding();
            }
        }

        /// <summary>
        /// Runs the whole deleted-partition search on the list and reader dictionary passed in. New
        /// partitions are appended to that same list, and on success the reader's _partitionTable
        /// and _fileSystemReaders are replaced. Any exception, including a failed open, is logged,
        /// and those fields stay unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScanforDeletedPartition(ref List<PartitionInfo> p_partitionTableList, ref Dictionary<string, IFileSystemReader> p_fileSystemReaders)
        {
            DirectoryInfo objDirectoryInfo = new DirectoryInfo(FolderPath);
            FileInfo[] arrFileInfo = objDirectoryInfo.GetFiles("*.vmdk");
            // A ref parameter cannot be used inside the lambda at the Task.Run call, so the list
            // and dictionary are copied into locals. The locals point at the same objects, so
            // entries added through them also appear in the caller's list.
            List<PartitionInfo> f_partitionTableList = p_partitionTableList;
            Dictionary<string, IFileSystemReader> f_fileSystemReaders = p_fileSystemReaders;
            // Partitions listed before this search, from an earlier disk of the folder, have
            // their readers already.
            int f_knownPartitions = f_partitionTableList.Count;

            try
            {
                #region Open Base VMDK
                // The image read is the first extent's file in FolderPath. If Open fails, the
                // exception goes to the catch below, and no scan runs.
                FilePath = FolderPath + Path.DirectorySeparatorChar + m_Extents[0].FileName;
                if (!Open())
                    throw new NotImplementedException(FilePath + " open error.");
                #endregion

                #region Thread to process Concurently

                CancellationTokenSource cancelToken = new CancellationTokenSource();
                // The consumer starts before the scanners, so offsets are handled while scanning
                // is still going on.
                Task taskProcessResult = Task.Run(() => concurentlyProcessMarkers(ref f_partitionTableList), cancelToken.Token);

                #endregion

                // Returns only after all scanners have ended and the four queues are marked
                // complete.
                concurentlyReadingMarkers();

                // Waiting here ensures the list is final before it is sliced; the consumer can end
                // only after the completion done at the end of concurentlyReadingMarkers.
                taskProcessResult.Wait();
                #region partition system files

                // An array copy of the partitions this search added is passed on, while
                // _partitionTable is built again from the whole list afterwards.
                PartitionInfo[] arrNewPartitions = f_partitionTableList.Skip(f_knownPartitions).ToArray();
                // Only the newly found partitions are passed, together with the shared reader
                // dictionary.
                ReadPartitionPartialInformation(SysReaderInstance, ref arrNewPartitions, ref f_fileSystemReaders);
                #endregion

                // The table is rebuilt from the full list. With 2 known partitions and 1 new one,
                // arrNewPartitions holds 1 entry and _partitionTable holds 3.
                _partitionTable = f_partitionTableList.ToArray();
                _fileSystemReaders = f_fileSystemReaders;


            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex.StackTrace);
                LoggerInstance.Error(ex);
            }
        }
    }

    /// <summary>
    /// Factory that hands a new VMDKReader, built from the given storage parameters, to each
    /// CreateInstance call.
    /// </summary>
    class VMDKReaderFactory : IStorageFactory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override TORTEZA.Storage.IStorageReader CreateInstance(StorageParams p_objStorageParams)
        {
            return new VMDKReader(p_objStorageParams);
        }
    }

}
