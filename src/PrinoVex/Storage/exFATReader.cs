using System;
using System.Collections.Generic;
using PrinoVex.IO;
using TORTEZA.FileSystemItems;
using TORTEZA.Storage;

namespace PrinoVex.Storage
{
    // Placeholder: a later issue writes this reader for real.
    internal class exFATReader : FileSystemReaderBase
    {
        public exFATReader(IStorageReader storageReaderInstance, PartitionInfo partitionInfo, ISysReader sysStorageReaderInstance)
            : base(storageReaderInstance, partitionInfo, sysStorageReaderInstance) { }

        protected override string FileSystemName => "exFAT";
        public override bool GetPartitionInformation(ref PartitionInfo currentPartitionInfo) { throw new NotImplementedException(); }
        public override bool NormalScan(FSReaderScanParams p_objScanParams) { throw new NotImplementedException(); }
        public override bool FormattedScan(FSReaderScanParams p_objScanParams) { throw new NotImplementedException(); }
        public bool ObtainStrayFileOffset(out List<long> offsets) { throw new NotImplementedException(); }
        public bool CloneReader(out IStorageReader storageReader, out PartitionInfo partitionInfo, out ISysReader sysReader) { throw new NotImplementedException(); }
    }
}
