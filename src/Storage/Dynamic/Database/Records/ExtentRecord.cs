using System.Runtime.CompilerServices;

namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// An extent ("partition") record (type 0x33). After the name: 4 zero bytes, the log commit
    /// id (8 bytes), the start in the disk's public region and the offset in the volume (both
    /// 8-byte big-endian sector numbers), then the size in sectors, the component id and the disk
    /// id, all of variable length.
    /// </summary>
    internal class ExtentRecord : DatabasesRecord
    {
        public ulong DiskOffsetLBA;
        public ulong SizeLBA;
        public ulong ComponentId;
        public ulong DiskId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ReadFields(byte[] record, int offset, byte flags)
        {
            offset += 12;
            DiskOffsetLBA = ReadUInt64(record, ref offset);
            offset += 8;
            SizeLBA = ReadNumber(record, ref offset);
            ComponentId = ReadNumber(record, ref offset);
            DiskId = ReadNumber(record, ref offset);
        }
    }
}
