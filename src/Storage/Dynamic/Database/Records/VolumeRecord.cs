using System;
using System.Runtime.CompilerServices;

namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// A volume record (type 0x51). After the name: volume type ("gen" or "raid5"), a string that
    /// is empty in practice, 21 bytes (state "ACTIVE", type, number, flags), the number of
    /// components, 16 bytes (log commit id and more), the size in sectors, 4 zero bytes, the
    /// partition type byte, the volume GUID (16 bytes), then by the flags: id1 (0x08), id2 (0x20),
    /// a second size (0x80) and the mount hint (0x02), such as "E:".
    /// </summary>
    internal class VolumeRecord : DatabasesRecord
    {
        public Guid VolumeGuid;
        public string MountHint = string.Empty;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ReadFields(byte[] record, int offset, byte flags)
        {
            ReadString(record, ref offset);
            ReadString(record, ref offset);
            offset += 21;
            ReadNumber(record, ref offset);
            offset += 16;
            ReadNumber(record, ref offset);
            offset += 5;
            VolumeGuid = new Guid(record.AsSpan(offset, 16), true);
            offset += 16;
            if ((flags & 0x08) != 0)
                ReadString(record, ref offset);
            if ((flags & 0x20) != 0)
                ReadString(record, ref offset);
            if ((flags & 0x80) != 0)
                ReadNumber(record, ref offset);
            if ((flags & 0x02) != 0)
                MountHint = ReadString(record, ref offset);
        }
    }
}
