/*
 * Checks dynamic (LDM) disk reading from two sides. A whole-image test checks that the one simple
 * volume on an MBR dynamic disk is listed with its offset, size, file system and label. Unit tests
 * cover the database's variable-length numbers and strings, the choice of record class, the
 * joining of records split over several VBLKs, the id lookups between volumes, components, extents
 * and disks, and GPT detection. Record and Vblk build VBLK bytes by hand, so ReadRecords gets
 * areas whose layout each test sets, always with 128 as the VBLK size that Vblk writes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Storage.Dynamic.Blocks;
using Storage.Dynamic.Database;
using Storage.Dynamic.Database.Records;
using Storage.Dynamic.GPT;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    /// <summary>
    /// The collection shares one Images fixture with the other test classes in "images", and xUnit
    /// runs the tests of one collection one after another.
    /// </summary>
    [Collection("images")]
    public class DynamicDiskTests
    {
        private readonly Images _images;

        public DynamicDiskTests(Images images)
        {
            _images = images;
        }

        [Fact]
        public void DynamicMbrDiskListsSimpleVolume()
        {
            using (Host host = new Host(_images.Folder("ldm-flat")))
            {
                PartitionInfo partition = Assert.Single(host.Reader.GetPartitions());

                // Public region start (sector 2048) plus the extent's start in it (sector 2048).
                Assert.Equal(4096L * 512, partition.Offset);
                // 20 << 20 is 20 MiB, that is 20,971,520 bytes.
                Assert.Equal(20L << 20, partition.TotalSpace);
                Assert.Equal(FileSystemType.NTFS, partition.FileSystemType);
                Assert.Equal("E:", partition.PartitionLabel);
            }
        }

        /// <summary>
        /// ReadNumber reads a length byte, then that many bytes as a big-endian number, and leaves
        /// the offset just past them. For example, "02A000" is length 2 followed by A0 00, which
        /// gives 0xA000 and ends at 3. A length of zero gives 0 and advances only over the length
        /// byte.
        /// </summary>
        [Theory]
        [InlineData("00", 0UL, 1)]
        [InlineData("0105", 5UL, 2)]
        [InlineData("02A000", 0xA000UL, 3)]
        [InlineData("080102030405060708", 0x0102030405060708UL, 9)]
        public void VariableLengthNumberIsBigEndianAfterItsLength(string hex, ulong value, int end)
        {
            int offset = 0;
            Assert.Equal(value, DatabasesRecord.ReadNumber(Convert.FromHexString(hex), ref offset));
            Assert.Equal(end, offset);
        }

        [Fact]
        public void VariableLengthStringAndOverlongNumber()
        {
            // The first three bytes are a length of 2 and the two characters. The 09 left at
            // offset 3 declares a nine-byte number, longer than a ulong, so ReadNumber must throw
            // instead of returning a value.
            byte[] data = Convert.FromHexString("02453A09");
            int offset = 0;
            Assert.Equal("E:", DatabasesRecord.ReadString(data, ref offset));
            Assert.Equal(3, offset);
            Assert.Throws<InvalidDataException>(() => DatabasesRecord.ReadNumber(data, ref offset));
        }

        [Theory]
        [InlineData(0x51, 1, typeof(VolumeRecord))]
        [InlineData(0x32, 2, typeof(ComponentRecord))]
        [InlineData(0x33, 3, typeof(ExtentRecord))]
        [InlineData(0x34, 4, typeof(DiskRecord))]
        [InlineData(0x44, 4, typeof(DiskRecord))]
        [InlineData(0x45, 5, typeof(DatabasesRecord))]
        public void RecordKindIsTheLowNibbleOfTheType(byte type, int kind, Type recordClass)
        {
            // One VBLK of group 1 is its group's only piece (number 0, count 1). Types 0x34 and
            // 0x44 differ only in the high nibble and must both give a DiskRecord.
            DatabasesRecord record = Assert.Single(DynamicHeadersReading.ReadRecords(Vblk(1, 0, 1, Record(type, 0, 9UL, "Name")), 128));
            Assert.Equal(kind, (int)record.RecordType);
            Assert.IsType(recordClass, record);
            Assert.Equal(9UL, record.Id);
            Assert.Equal("Name", record.Name);
        }

        [Fact]
        public void RecordsAreReadAndSplitRecordsJoined()
        {
            Guid volumeGuid = Guid.NewGuid();
            // Flags 0x08 and 0x20 add two id strings before the mount hint (0x02); with them the
            // volume record is longer than one VBLK and is split over two of group 7.
            byte[] volume = Record(0x51, 0x2A, 3UL, "Volume1", "gen", "", new byte[21], 1UL, new byte[16], 40960UL,
                new byte[] { 0, 0, 0, 0, 7 }, volumeGuid.ToByteArray(true), Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), "E:");
            // The layout byte 2 is read as Concatenated. The 3UL after the 16 zero bytes is the id
            // of the volume record above, which ties the component to it.
            byte[] component = Record(0x32, 0, 4UL, "Volume1-01", "ACTIVE", new byte[] { 2, 0, 0, 0, 0 }, 1UL, new byte[16], 3UL, new byte[1]);
            // The disk offset and the field after it are written as raw eight-byte big-endian
            // values, not as length-prefixed numbers. Size, component id 4 and disk id 2 follow as
            // variable-length numbers.
            byte[] extent = Record(0x33, 0, 5UL, "Disk1-01", new byte[12], BigEndian(2048), BigEndian(0), 40960UL, 4UL, 2UL);
            // A volume body longer than 112 bytes (128 less the 16-byte header) does not fit one
            // VBLK. Its second piece comes before its first, with other groups in between, so
            // ReadRecords must join pieces by group and number rather than by position. The
            // group-1 VBLK has an empty body and must yield no record.
            byte[] area = Vblk(1, 0, 0, new byte[0]).Concat(Vblk(7, 1, 2, volume[112..])).Concat(Vblk(8, 0, 1, component))
                .Concat(Vblk(7, 0, 2, volume[..112])).Concat(Vblk(9, 0, 1, extent)).ToArray();

            List<DatabasesRecord> records = DynamicHeadersReading.ReadRecords(area, 128);

            // The expected order is component, volume, extent. This is the order in which each
            // record's last piece appears, not the order of the first pieces.
            Assert.Equal(3, records.Count);
            ComponentRecord componentRecord = Assert.IsType<ComponentRecord>(records[0]);
            Assert.Equal(ExtentLayoutName.Concatenated, componentRecord.ExtentLayout);
            Assert.Equal(1UL, componentRecord.NumberOfExtents);
            Assert.Equal(3UL, componentRecord.VolumeId);
            VolumeRecord volumeRecord = Assert.IsType<VolumeRecord>(records[1]);
            Assert.Equal(3UL, volumeRecord.Id);
            Assert.Equal(volumeGuid, volumeRecord.VolumeGuid);
            Assert.Equal("E:", volumeRecord.MountHint);
            ExtentRecord extentRecord = Assert.IsType<ExtentRecord>(records[2]);
            Assert.Equal(new ulong[] { 2048, 40960, 4, 2 }, new[] { extentRecord.DiskOffsetLBA, extentRecord.SizeLBA, extentRecord.ComponentId, extentRecord.DiskId });
        }

        [Fact]
        public void LookupsFollowTheIds()
        {
            // The ids cross over on purpose: component 6 belongs to volume 5 and extent 8 to
            // component 4, so a lookup that returned list position instead would fail.
            List<ComponentRecord> components = new List<ComponentRecord> { new ComponentRecord { Id = 4, VolumeId = 3 }, new ComponentRecord { Id = 6, VolumeId = 5 } };
            List<ExtentRecord> extents = new List<ExtentRecord> { new ExtentRecord { Id = 7, ComponentId = 6 }, new ExtentRecord { Id = 8, ComponentId = 4 } };
            List<DiskRecord> disks = new List<DiskRecord> { new DiskRecord { Id = 1 }, new DiskRecord { Id = 2 } };

            Assert.Equal(6UL, Assert.Single(VolumeManagerDatabase.FindComponentsByVolumeID(5, components)).Id);
            Assert.Empty(VolumeManagerDatabase.FindComponentsByVolumeID(9, components));
            Assert.Equal(8UL, Assert.Single(ComponentRecord.FindExtentsByComponentID(4, extents)).Id);
            // FindDiskByDiskID must return the stored instance itself, and null for an unknown id.
            Assert.Same(disks[1], DiskRecord.FindDiskByDiskID(2, disks));
            Assert.Null(DiskRecord.FindDiskByDiskID(9, disks));
        }

        [Theory]
        [InlineData("5808c8aa-7e8f-42e0-85d2-e1e90434cfb3", true)]
        [InlineData("af9b60a0-1431-4f62-bc68-3311714a69ad", true)]
        [InlineData("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7", false)]
        public void GptIsDynamicWhenAnEntryHasAnLdmType(string typeGuid, bool dynamic)
        {
            // The first entry's GUID is never an LDM type, so the second entry alone decides the
            // expected result.
            List<PartitionInfo> entries = new List<PartitionInfo>
            {
                new PartitionInfo { PartitionGUID = "e3c9e316-0b5c-4db8-817d-f92df00215ae" },
                new PartitionInfo { PartitionGUID = typeGuid }
            };
            Assert.Equal(dynamic, GptDynamicReader.IsDynamicGPT(entries));
        }

        // A record from byte 0x10 of its VBLK: status, flags, type, data size, then the fields: a
        // string or ulong with its length byte first (the number big-endian), a byte[] as it is.
        private static byte[] Record(byte type, byte flags, params object[] fields)
        {
            List<byte> data = new List<byte>();
            foreach (object field in fields)
            {
                byte[] bytes = field is string text ? Encoding.ASCII.GetBytes(text)
                    : field is ulong number ? BigEndian(number).SkipWhile(b => b == 0).ToArray() : null;
                if (bytes != null)
                    data.Add((byte)bytes.Length);
                data.AddRange(bytes ?? (byte[])field);
            }
            return new byte[] { 0, 0, flags, type, 0, 0, 0, (byte)data.Count }.Concat(data).ToArray();
        }

        // A 128-byte VBLK: "VBLK", sequence number, group, number in the group, count, then body.
        private static byte[] Vblk(uint group, ushort number, ushort count, byte[] body)
        {
            // Bytes 4 to 7, the sequence number, stay zero. A body longer than 112 bytes makes
            // CopyTo throw.
            byte[] vblk = new byte[128];
            Encoding.ASCII.GetBytes("VBLK").CopyTo(vblk, 0);
            BinaryPrimitives.WriteUInt32BigEndian(vblk.AsSpan(8), group);
            BinaryPrimitives.WriteUInt16BigEndian(vblk.AsSpan(12), number);
            BinaryPrimitives.WriteUInt16BigEndian(vblk.AsSpan(14), count);
            body.CopyTo(vblk, 16);
            return vblk;
        }

        private static byte[] BigEndian(ulong value)
        {
            // The full eight bytes are used as they are for fixed-width fields, and Record trims
            // them for variable-length numbers.
            byte[] bytes = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
            return bytes;
        }
    }
}
