/*
 * Tests see the reader only through this wrapper. Each event raised during a scan is appended to
 * its public list in raise order, and Host never clears the lists, so tests clear them when they
 * need a fresh view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace ReaderVMDK.Tests
{
    /// <summary>
    /// Creates the reader as a host does, through its factory, and records the events it raises.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly IStorageReader Reader;
        public readonly List<SysFolder> Folders = new List<SysFolder>();
        public readonly List<SysFile> Files = new List<SysFile>();
        public readonly List<PartitionInfo> PartitionsFound = new List<PartitionInfo>();
        public readonly List<int> Progress = new List<int>();

        public Host(string folder)
        {
            StorageParams storageParams = new StorageParams();
            storageParams.FileSystemReaderParams.DriveFolderPath = folder;
            Reader = new VMDKReaderFactory().CreateInstance(storageParams);
            // Handlers are attached before any call on the reader, so no event from the first scan
            // is missed.
            Reader.eFolderFound += Folders.Add;
            Reader.eFileFound += Files.Add;
            Reader.ePartitionFound += PartitionsFound.Add;
            Reader.eUpdatePercent += Progress.Add;
        }

        /// <summary>Reads a file chunk by chunk, as the host saves it.</summary>
        public byte[] ReadAll(SysFile file)
        {
            MemoryStream data = new MemoryStream();
            int read;
            // Each call asks for data at the current length of the stream, so reads continue where
            // the last one ended. The loop stops once ActualSize is reached or a read returns
            // nothing, and a file of size 0 makes no call at all.
            while (data.Length < file.ActualSize && (read = Reader.Read(file.FileID, out byte[] buffer, data.Length, 0, file.FolderPath)) > 0)
                data.Write(buffer, 0, read);
            return data.ToArray();
        }

        public void Dispose()
        {
            (Reader as IDisposable).Dispose();
        }
    }
}
