using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using log4net;
using PrinoVex.IO;
using Storage.Dynamic.Database.Records;

namespace Storage.Dynamic.Blocks
{
    /// <summary>
    /// Reads the Logical Disk Manager structures of a dynamic disk, each from the one before it:
    /// PRIVHEAD, TOCBLOCK, VMDB and the VBLK records. Numbers in them are big-endian. A step
    /// whose structure is missing returns null, and so do the steps after it.
    /// </summary>
    internal class DynamicHeadersReading
    {
        private readonly static ILog LoggerInstance = LogManager.GetLogger(typeof(DynamicHeadersReading));

        /// <summary>
        /// Sector of the PRIVHEAD on an MBR dynamic disk.
        /// </summary>
        private const long DefaultPrivateHeaderSector = 6;

        /// <summary>
        /// Reads the PRIVHEAD at privateHeaderSector (null: sector 6). The public region starts at
        /// 0x11B, the private region at 0x12B (8-byte sector numbers).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrivateHeader PrivateHeaderReading(ISysReader sysReader, long? privateHeaderSector)
        {
            try
            {
                byte[] sector = sysReader.ReadSectors(privateHeaderSector ?? DefaultPrivateHeaderSector, 1);
                if (HasSignature(sector, 0, "PRIVHEAD"))
                {
                    PrivateHeader privateHeader = new PrivateHeader();
                    privateHeader.PublicRegionStartLBA = BinaryPrimitives.ReadUInt64BigEndian(sector.AsSpan(0x11B));
                    privateHeader.PrivateRegionStartLBA = BinaryPrimitives.ReadUInt64BigEndian(sector.AsSpan(0x12B));
                    return privateHeader;
                }
                LoggerInstance.Error("PRIVHEAD not found at sector " + (privateHeaderSector ?? DefaultPrivateHeaderSector));
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Error Reading PRIVHEAD : " + ex);
            }
            return null;
        }

        /// <summary>
        /// Reads the TOCBLOCK in the private region's second sector, or its copy in the third, and
        /// takes the start of the bitmap named "config" (bitmaps at 0x24 and 0x46: an 8-byte name,
        /// 2 bytes of flags, then the start).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TocBlock TOCBlockReading(ISysReader sysReader, PrivateHeader privateHeader)
        {
            if (privateHeader == null)
                return null;
            try
            {
                for (long copy = 1; copy <= 2; copy++)
                {
                    byte[] sector = sysReader.ReadSectors((long)privateHeader.PrivateRegionStartLBA + copy, 1);
                    if (!HasSignature(sector, 0, "TOCBLOCK"))
                        continue;
                    foreach (int bitmap in new[] { 0x24, 0x46 })
                    {
                        if (HasSignature(sector, bitmap, "config\0"))
                        {
                            TocBlock tocBlock = new TocBlock();
                            tocBlock.ConfigStartLBA = BinaryPrimitives.ReadUInt64BigEndian(sector.AsSpan(bitmap + 10));
                            return tocBlock;
                        }
                    }
                }
                LoggerInstance.Error("TOCBLOCK with a config bitmap not found after sector " + privateHeader.PrivateRegionStartLBA);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Error Reading TOCBLOCK : " + ex);
            }
            return null;
        }

        /// <summary>
        /// Reads the VMDB header at the start of the config bitmap: last VBLK sequence number
        /// (0x04), VBLK size (0x08) and offset of the first VBLK (0x0C), 4 bytes each.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VolumeManagerDatabaseHeader VolumeManagerDatabaseHeaderReading(ISysReader sysReader, PrivateHeader privateHeader, TocBlock tocBlock)
        {
            if (privateHeader == null || tocBlock == null)
                return null;
            try
            {
                byte[] sector = sysReader.ReadSectors((long)(privateHeader.PrivateRegionStartLBA + tocBlock.ConfigStartLBA), 1);
                if (HasSignature(sector, 0, "VMDB"))
                {
                    VolumeManagerDatabaseHeader header = new VolumeManagerDatabaseHeader();
                    header.LastVblkSequence = BinaryPrimitives.ReadUInt32BigEndian(sector.AsSpan(0x04));
                    header.VblkSize = BinaryPrimitives.ReadUInt32BigEndian(sector.AsSpan(0x08));
                    header.VblkOffset = BinaryPrimitives.ReadUInt32BigEndian(sector.AsSpan(0x0C));
                    return header;
                }
                LoggerInstance.Error("VMDB not found at sector " + (privateHeader.PrivateRegionStartLBA + tocBlock.ConfigStartLBA));
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Error Reading VMDB : " + ex);
            }
            return null;
        }

        /// <summary>
        /// Reads the VBLKs that follow the VMDB header and builds their records.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<DatabasesRecord> DatabaseRecordReading(ISysReader sysReader, PrivateHeader privateHeader, TocBlock tocBlock, VolumeManagerDatabaseHeader header)
        {
            if (privateHeader == null || tocBlock == null || header == null || header.VblkSize == 0)
                return null;
            try
            {
                long start = (long)(privateHeader.PrivateRegionStartLBA + tocBlock.ConfigStartLBA) * 512 + header.VblkOffset;
                long length = (long)header.LastVblkSequence * header.VblkSize - header.VblkOffset;
                byte[] vblks = null;
                if (length > 0)
                    sysReader.Read(out vblks, start, (int)length);
                return ReadRecords(vblks ?? new byte[0], (int)header.VblkSize);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error("Error Reading VBLK records : " + ex);
            }
            return null;
        }

        /// <summary>
        /// Builds the records of consecutive VBLKs of vblkSize bytes. Each VBLK head holds "VBLK",
        /// its sequence number, a group number (0x08), its number in the group (0x0C) and the
        /// group's VBLK count (0x0E), 0 for a free VBLK. A record longer than one VBLK is split
        /// over the VBLKs of one group; it is joined as the head of the first and the data after
        /// the 16-byte head of each, in their order in the group. A record that fails to parse is
        /// logged and left out.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static List<DatabasesRecord> ReadRecords(byte[] vblks, int vblkSize)
        {
            List<DatabasesRecord> records = new List<DatabasesRecord>();
            Dictionary<uint, byte[][]> groups = new Dictionary<uint, byte[][]>();
            for (int position = 0; position + vblkSize <= vblks.Length; position += vblkSize)
            {
                if (!HasSignature(vblks, position, "VBLK"))
                    continue;
                uint group = BinaryPrimitives.ReadUInt32BigEndian(vblks.AsSpan(position + 0x08));
                int number = BinaryPrimitives.ReadUInt16BigEndian(vblks.AsSpan(position + 0x0C));
                int count = BinaryPrimitives.ReadUInt16BigEndian(vblks.AsSpan(position + 0x0E));
                byte[] record = vblks.AsSpan(position, vblkSize).ToArray();
                if (count > 1)
                {
                    if (!groups.TryGetValue(group, out byte[][] fragments))
                        groups[group] = fragments = new byte[count][];
                    if (number < fragments.Length)
                        fragments[number] = record;
                    if (Array.IndexOf(fragments, null) >= 0)
                        continue;
                    groups.Remove(group);
                    record = new byte[16 + fragments.Length * (vblkSize - 16)];
                    Array.Copy(fragments[0], record, 16);
                    for (int i = 0; i < fragments.Length; i++)
                        Array.Copy(fragments[i], 16, record, 16 + i * (vblkSize - 16), vblkSize - 16);
                }
                else if (count == 0)
                    continue;
                try
                {
                    DatabasesRecord databasesRecord = DatabasesRecord.Parse(record);
                    if (databasesRecord != null)
                        records.Add(databasesRecord);
                }
                catch (Exception ex)
                {
                    LoggerInstance.Error("Error Reading VBLK record of group " + group + " : " + ex.Message);
                }
            }
            return records;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasSignature(byte[] buffer, int offset, string signature)
        {
            return buffer != null && buffer.Length >= offset + signature.Length &&
                   Encoding.ASCII.GetString(buffer, offset, signature.Length) == signature;
        }
    }
}
