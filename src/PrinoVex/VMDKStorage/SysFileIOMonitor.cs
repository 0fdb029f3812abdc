using System;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.VMDKStorage
{
    // Placeholder: the NTFS scan issue writes this class for real.
    public class SysFileIOMonitor
    {
        public SysFile CurrentSysFile;
        public IStorageReader StorageReaderInstance;
        public static SysFileIOMonitor Instance() { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public bool GetDataBufferFromNonResidentData(ISysReader sysReader, SysFile file, out byte[] buffer, ref long counter) { throw new NotImplementedException(); }
    }
}
