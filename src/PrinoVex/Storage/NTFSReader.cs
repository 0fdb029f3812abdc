using System;
using System.Collections.Generic;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    // Placeholder: a later issue writes this reader for real.
    internal class NTFSReader : FileSystemReaderBase
    {
        public NTFSReader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance) { }

        protected override string FileSystemName => "NTFS";
        public override bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo) { throw new NotImplementedException(); }
        public override bool NormalScan(FSReaderScanParams p_objScanParams) { throw new NotImplementedException(); }
        public override bool FormattedScan(FSReaderScanParams p_objScanParams) { throw new NotImplementedException(); }
        public bool ProcessStrayFiles(long offset, out object item) { throw new NotImplementedException(); }
        public bool CheckForMFTOffset(object item) { throw new NotImplementedException(); }
        public void StartScan(long offset) { throw new NotImplementedException(); }
    }
}
