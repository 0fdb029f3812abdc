using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using log4net;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.VMDKStorage
{
    /// <summary>
    /// Reads the data of a non-resident file chunk by chunk from its data runs. One shared
    /// instance: the reader sets the file being read and itself before each read.
    /// </summary>
    public class SysFileIOMonitor
    {
        /// <summary>
        /// Largest chunk returned by one call; a chunk never spans two runs.
        /// </summary>
        private const int MaxChunkSize = 1 << 20;

        private static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(SysFileIOMonitor));
        private static readonly SysFileIOMonitor _instance = new SysFileIOMonitor();

        /// <summary>
        /// File being read.
        /// </summary>
        public SysFile CurrentSysFile;

        /// <summary>
        /// Storage reader reading the file.
        /// </summary>
        public IStorageReader StorageReaderInstance;

        /// <summary>
        /// The one shared instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SysFileIOMonitor Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Forgets the file and reader of the last read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            CurrentSysFile = null;
            StorageReaderInstance = null;
        }

        /// <summary>
        /// Gives the next chunk of a non-resident file. The data runs (VMReaderStream as a
        /// List&lt;DataRunAttribute&gt;) are laid end to end: VCNOffset is the run's absolute byte
        /// offset in sysReader, ClusterLength its length in bytes. The chunk is at most 1 MiB,
        /// within one run, and ends at ActualSize.
        /// </summary>
        /// <param name="sysReader">Source the runs point into.</param>
        /// <param name="file">File to read.</param>
        /// <param name="buffer">The chunk; empty when nothing is left.</param>
        /// <param name="counter">Bytes of the file already given: where the chunk starts. It
        /// advances by the chunk's length, and goes back to 0 once the end has been reported, so
        /// the file can be read again.</param>
        /// <returns>False when nothing is left.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetDataBufferFromNonResidentData(ISysReader sysReader, SysFile file, out byte[] buffer, ref long counter)
        {
            buffer = Array.Empty<byte>();
            try
            {
                List<DataRunAttribute> dataRuns = file.VMReaderStream as List<DataRunAttribute>;
                long runStart = 0;
                if (dataRuns != null && counter < file.ActualSize)
                {
                    foreach (DataRunAttribute dataRun in dataRuns)
                    {
                        if (counter < runStart + dataRun.ClusterLength)
                        {
                            long offsetInRun = counter - runStart;
                            long size = Math.Min(Math.Min(MaxChunkSize, dataRun.ClusterLength - offsetInRun), file.ActualSize - counter);
                            sysReader.Read(out buffer, dataRun.VCNOffset + offsetInRun, (int)size);
                            counter += buffer.Length;
                            return buffer.Length > 0;
                        }
                        runStart += dataRun.ClusterLength;
                    }
                }
                counter = 0;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
            }
            return false;
        }
    }
}
