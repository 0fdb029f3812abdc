namespace ReaderVMDK.CoreVMDK {
    using System;

    /// <summary>
    /// The 512-byte header at the start of a hosted sparse extent ("KDMV"). Sector values are in
    /// 512-byte sectors, as the file stores them.
    /// </summary>
    internal class HostedSparseExtentHeader : CommonSparseExtentHeader
    {
        public const uint ValidSignature = 0x564D444B; // "KDMV"

        public uint Flags;
        public long DescriptorOffset;
        public long DescriptorSize;
        public long RGDOffset;
        public long OverHead;
        public bool UncleanShutdown;
        public ushort CompressAlgorithm;

        /// <summary>
        /// Parses the header at offset in buffer. Values are taken as stored; nothing is checked.
        /// </summary>
        public static HostedSparseExtentHeader Read(byte[] buffer, int offset)
        {
            HostedSparseExtentHeader header = new HostedSparseExtentHeader();
            header.MagicNumber = BitConverter.ToUInt32(buffer, offset + 0);
            header.Version = BitConverter.ToUInt32(buffer, offset + 4);
            header.Flags = BitConverter.ToUInt32(buffer, offset + 8);
            header.Capacity = BitConverter.ToInt64(buffer, offset + 12);
            header.GrainSize = BitConverter.ToInt64(buffer, offset + 20);
            header.DescriptorOffset = BitConverter.ToInt64(buffer, offset + 28);
            header.DescriptorSize = BitConverter.ToInt64(buffer, offset + 36);
            header.NumGTEsPerGT = BitConverter.ToUInt32(buffer, offset + 44);
            header.RGDOffset = BitConverter.ToInt64(buffer, offset + 48);
            header.GdOffset = BitConverter.ToInt64(buffer, offset + 56);
            header.OverHead = BitConverter.ToInt64(buffer, offset + 64);
            header.UncleanShutdown = buffer[offset + 72] != 0;
            header.CompressAlgorithm = BitConverter.ToUInt16(buffer, offset + 77);
            return header;
        }
    }
}
