using System;
using System.IO;

namespace PrinoVex.IO
{
    /// <summary>
    /// What the readers need of a disk source: positioned reads and its size.
    /// </summary>
    public interface ISysReader
    {
        long Size { get; }
        bool Read(out byte[] buffer, long offset, int size);
        byte[] ReadSectors(long sectorIndex, int sectorCount);
    }

    /// <summary>
    /// Reads a disk image file. The file is open from construction on; reads are positioned, so
    /// several threads may share one instance.
    /// </summary>
    public class SysReader : ISysReader, IDisposable
    {
        private FileStream _stream;

        public SysReader(string filePath)
        {
            Name = filePath;
            Open();
        }

        public string Name { get; }

        public long Size => _stream.Length;

        public bool Open()
        {
            if (_stream == null)
                _stream = new FileStream(Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return true;
        }

        public string GetFileName()
        {
            return Name;
        }

        /// <summary>
        /// Reads up to size bytes at offset. The buffer is shorter at the end of the file; past
        /// the end it is empty and the result is false.
        /// </summary>
        public bool Read(out byte[] buffer, long offset, int size)
        {
            buffer = new byte[Math.Max(0, Math.Min(size, Size - offset))];
            int total = 0;
            while (total < buffer.Length)
            {
                int read = RandomAccess.Read(_stream.SafeFileHandle, buffer.AsSpan(total), offset + total);
                if (read == 0)
                    break;
                total += read;
            }
            if (total < buffer.Length)
                Array.Resize(ref buffer, total);
            return buffer.Length > 0;
        }

        public byte[] ReadSectors(long sectorIndex, int sectorCount)
        {
            Read(out byte[] buffer, sectorIndex * 512, sectorCount * 512);
            return buffer;
        }

        public void Dispose()
        {
            _stream?.Dispose();
        }
    }
}
