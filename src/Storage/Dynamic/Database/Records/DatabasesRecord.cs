using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// One record of the LDM database, as it lies in a VBLK (or in the VBLKs a long record is
    /// split over, joined): the 16-byte VBLK head, then status (2 bytes), flags (0x12), type
    /// (0x13), data size (4 bytes), and from 0x18 the object id and the name, both of variable
    /// length. The fields of each kind follow the name.
    /// </summary>
    internal class DatabasesRecord
    {
        public RecordType RecordType;
        public ulong Id;
        public string Name;

        /// <summary>
        /// Builds the record a VBLK holds; null for a free VBLK (type 0) or a kind not known.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DatabasesRecord Parse(byte[] record)
        {
            DatabasesRecord databasesRecord;
            RecordType recordType = (RecordType)(record[0x13] & 0x0F);
            switch (recordType)
            {
                case RecordType.Volume: databasesRecord = new VolumeRecord(); break;
                case RecordType.Component: databasesRecord = new ComponentRecord(); break;
                case RecordType.Extent: databasesRecord = new ExtentRecord(); break;
                case RecordType.Disk: databasesRecord = new DiskRecord(); break;
                case RecordType.DiskGroup: databasesRecord = new DatabasesRecord(); break;
                default: return null;
            }
            int offset = 0x18;
            databasesRecord.RecordType = recordType;
            databasesRecord.Id = ReadNumber(record, ref offset);
            databasesRecord.Name = ReadString(record, ref offset);
            databasesRecord.ReadFields(record, offset, record[0x12]);
            return databasesRecord;
        }

        /// <summary>
        /// Reads the fields of the record's kind, which start at offset, right after the name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void ReadFields(byte[] record, int offset, byte flags)
        {
        }

        /// <summary>
        /// A variable-length number: a length byte (at most 8), then that many bytes, big-endian.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ulong ReadNumber(byte[] record, ref int offset)
        {
            int length = record[offset++];
            if (length > 8)
                throw new InvalidDataException("Variable-length number of " + length + " bytes at " + (offset - 1));
            ulong value = 0;
            for (int i = 0; i < length; i++)
                value = (value << 8) | record[offset++];
            return value;
        }

        /// <summary>
        /// A variable-length string: a length byte, then that many ASCII characters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string ReadString(byte[] record, ref int offset)
        {
            int length = record[offset++];
            string value = Encoding.ASCII.GetString(record, offset, length);
            offset += length;
            return value;
        }

        /// <summary>
        /// A fixed 8-byte big-endian number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static ulong ReadUInt64(byte[] record, ref int offset)
        {
            offset += 8;
            return BinaryPrimitives.ReadUInt64BigEndian(record.AsSpan(offset - 8, 8));
        }
    }
}
