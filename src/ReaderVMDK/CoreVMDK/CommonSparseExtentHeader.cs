/*
 * Plain holder for six sparse extent header fields, with no logic or checks of its own.
 */
namespace ReaderVMDK.CoreVMDK {
    using System;

    internal class CommonSparseExtentHeader
    {
        public long Capacity;
        public long GdOffset;
        public long GrainSize;
        public uint MagicNumber;
        public uint NumGTEsPerGT;
        public uint Version;
    }
}
