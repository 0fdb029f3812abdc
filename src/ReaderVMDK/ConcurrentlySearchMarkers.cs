using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ReaderVMDK
{
    /// <summary>
    /// Scans one byte range of a disk image and queues the absolute offsets of boot-sector marker
    /// matches, so several instances can each take their own range.
    /// </summary>
    class ConcurrentlySearchMarkers
    {
        internal Int64 m_StartOffset;
        internal Int64 m_EndOffset;
        internal String m_FilePath;
        /// <summary>
        /// The queues are static, so every scanner feeds the same ones. Each holds at most 30
        /// offsets, and Add blocks until a consumer takes one.
        /// </summary>
        public static BlockingCollection<Int64> m_NTFSOffset = new BlockingCollection<long>(30);
        public static BlockingCollection<Int64> m_FAT16Offset = new BlockingCollection<long>(30);
        public static BlockingCollection<Int64> m_FAT32Offset = new BlockingCollection<long>(30);
        public static BlockingCollection<Int64> m_exFATOffset = new BlockingCollection<long>(30);

        public void ReadPartitionMarker(CancellationTokenSource p_cancelToken)
        {
            byte[] ntfsFileSystemMarker = { 0xEB, 0x52, 0x90, 0x4E, 0x54, 0x46, 0x53, 0x20 };
            // "  FAT16 " and "  FAT32 ": the end of the volume label and the file-system type,
            // 52 and 80 bytes into a FAT16 and a FAT32 boot sector.
            byte[] fat16MarkerBytes = { 0x20, 0x20, 0x46, 0x41, 0x54, 0x31, 0x36, 0x20 };
            byte[] fat32MarkerBytes = { 0x20, 0x20, 0x46, 0x41, 0x54, 0x33, 0x32, 0x20 };

            byte[] signatureBytes = { 0x55, 0xAA };

            int sectorSize = 512;
            byte[] block = null;

            // Reads go in chunks of this size, or in one chunk as long as a shorter range.
            // chunkEnd tracks where the current chunk ends in the file.
            int blockSize = (int)Math.Min(1024 * 1024, m_EndOffset - m_StartOffset);
            Int64 currOffset = m_StartOffset;
            Int64 chunkEnd = m_StartOffset + blockSize;

            PrinoVex.IO.SysReader reader = new PrinoVex.IO.SysReader(m_FilePath);
            try
            {
                reader.Open();
                while (currOffset < m_EndOffset && !p_cancelToken.IsCancellationRequested)
                {
                    // One sector more than the chunk is read, so a sector starting in the chunk's
                    // last 512 bytes is whole; the next chunk starts at the chunk's end.
                    reader.Read(out block, currOffset, blockSize + sectorSize);
                    for (int idx = 0; idx < blockSize && idx + sectorSize <= block.Length; idx++)
                    {
                        // The boot signature closes the 512-byte sector that starts at idx.
                        if (block[idx + 510] == signatureBytes[0] && block[idx + 511] == signatureBytes[1])
                        {
                            if (block[idx] == ntfsFileSystemMarker[0] && block[idx + 1] == ntfsFileSystemMarker[1] &&
                            block[idx + 2] == ntfsFileSystemMarker[2] && block[idx + 3] == ntfsFileSystemMarker[3] &&
                            block[idx + 4] == ntfsFileSystemMarker[4] && block[idx + 5] == ntfsFileSystemMarker[5] &&
                            block[idx + 6] == ntfsFileSystemMarker[6] && block[idx + 7] == ntfsFileSystemMarker[7])
                            {
                                // idx is relative to the chunk, so adding currOffset gives the
                                // offset within the image file.
                                m_NTFSOffset.Add(idx + currOffset, p_cancelToken.Token);
                            }

                            if (block[idx + 52] == fat16MarkerBytes[0] && block[idx + 53] == fat16MarkerBytes[1] &&
                            block[idx + 54] == fat16MarkerBytes[2] && block[idx + 55] == fat16MarkerBytes[3] &&
                            block[idx + 56] == fat16MarkerBytes[4] && block[idx + 57] == fat16MarkerBytes[5] &&
                            block[idx + 58] == fat16MarkerBytes[6] && block[idx + 59] == fat16MarkerBytes[7])
                            {
                                m_FAT16Offset.Add(idx + currOffset, p_cancelToken.Token);
                            }

                            if (block[idx + 80] == fat32MarkerBytes[0] && block[idx + 81] == fat32MarkerBytes[1] &&
                            block[idx + 82] == fat32MarkerBytes[2] && block[idx + 83] == fat32MarkerBytes[3] &&
                            block[idx + 84] == fat32MarkerBytes[4] && block[idx + 85] == fat32MarkerBytes[5] &&
                            block[idx + 86] == fat32MarkerBytes[6] && block[idx + 87] == fat32MarkerBytes[7])
                            {
                                m_FAT32Offset.Add(idx + currOffset, p_cancelToken.Token);
                            }
                        }
                    }
                    currOffset += blockSize;
                    chunkEnd += blockSize;
                    // Shrinks the final read so it ends at m_EndOffset. With 1 MiB chunks starting
                    // at 0 and an end of 2.25 MiB, the third read takes 0.25 MiB at 2 MiB.
                    if (chunkEnd > m_EndOffset)
                    {
                        if (currOffset > m_EndOffset) break;
                        chunkEnd = m_EndOffset;
                        blockSize = (int)(m_EndOffset - currOffset);
                    }
                }
            }
            finally
            {
                reader.Dispose();
            }
        }
    }
}
