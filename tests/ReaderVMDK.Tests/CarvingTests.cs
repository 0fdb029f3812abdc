/*
 * Tests the storage reader's data carving, end to end and piece by piece. The first three tests
 * run full scans of the raw-carving image through Host: the carved files land under a Raw Files
 * folder with one folder per type, and their bytes read back equal to the source files; a second
 * scan reloads from the database, and the CSV report and cross-format settings are checked. The
 * theories call FileTypeSignatures and RawDataReader directly on small disks. WithDisk writes such
 * a disk to a temp file and opens it with SysReader; Carve uses WithDisk and first clears
 * RawDataReader's static processed offsets. Readers, processed offsets and settings are static, so
 * tests that scan remove their reader and restore settings in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using PrinoVex.IO;
using PrinoVex.Storage;
using TORTEZA.FileSystemItems;
using Xunit;
using FileType = PrinoVex.Storage.FileTypeIDEnum.FileType;

namespace ReaderVMDK.Tests
{
    // RawDataReader keeps static state, so these tests share the images collection (one at a time).
    [Collection("images")]
    public class CarvingTests
    {
        /// <summary>
        /// Fixture shared by the images collection; Folder(name) gives the directory of a named
        /// test image.
        /// </summary>
        private readonly Images _images;

        public CarvingTests(Images images)
        {
            _images = images;
            // Runs before every test, because xUnit builds a new instance of the class for each
            // test; tests that change a setting restore it themselves.
            ConfigurationSettings.InitializeSettings();
        }

        // The files tests/images/carving.sh wrote into the disk, by type, in disk order.
        private static readonly Dictionary<string, string> Written = new Dictionary<string, string>
        {
            { "BMP", "picture.bmp" }, { "WAV", "tone.wav" }, { "JPEG", "photo.jpg" }, { "MP3", "silence.mp3" }, { "DOCX", "letter.docx" },
            { "DOC", "report.doc" },
        };

        [Fact]
        public void FullScanCarvesEachTypeIntoItsFolderAndReadsItBack()
        {
            // The folder holds the disk image and also the source files, which the read-back below
            // compares against.
            string folder = _images.Folder("raw-carving");
            using (Host host = new Host(folder))
            {
                // The raw-carving image exposes exactly one partition; Assert.Single fails if
                // there are none or several.
                PartitionInfo raw = Assert.Single(host.Reader.GetPartitions(new FSReaderScanParams()));
                // Naming CurrentPartitionInfoToScan limits the full scan to that one partition;
                // the all-partitions case is covered further down.
                FSReaderScanParams scan = new FSReaderScanParams { ScanType = ScanType.FullScan, CurrentPartitionInfoToScan = raw };
                try
                {
                    host.Reader.Scan(scan);

                    // After the first two folders raised, the expected order is Raw Files and then
                    // one folder per type in Written's key order: BMP, WAV, JPEG, MP3, DOCX, DOC.
                    Assert.Equal(new[] { "Raw Files" }.Concat(Written.Keys), host.Folders.Select(f => f.Name).Skip(2));
                    // A file's type is its extension without the dot, upper-cased ("letter.docx"
                    // gives "DOCX"), so files must be raised in disk order and named with their
                    // type's extension.
                    Assert.Equal(Written.Keys, host.Files.Select(f => Path.GetExtension(f.Name).Substring(1).ToUpper()));
                    foreach (SysFile file in host.Files)
                    {
                        string type = Path.GetExtension(file.Name).Substring(1).ToUpper();
                        // For example, a carved DOCX must sit at a path ending in \Raw Files\DOCX\
                        // followed by its own name.
                        Assert.EndsWith(@"\Raw Files\" + type + @"\" + file.Name, file.FolderPath);
                        // A byte-for-byte match fails if the carved size or start offset is off by
                        // even one byte.
                        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, Written[type])), host.ReadAll(file));
                    }

                    // A second scan of the partition loads its folders from the database; listing
                    // them gives each file once.
                    host.Files.Clear();
                    // Folders are cleared too, so the filter below sees only folders raised by the
                    // second scan.
                    host.Folders.Clear();
                    // The same scan parameters are used, so this scan hits the partition's stored
                    // database rather than carving.
                    host.Reader.Scan(scan);
                    // Folders with node numbers below -2 are the ones listed here; ToList takes a
                    // snapshot, so anything GetFolderFiles raises cannot change the sequence being
                    // enumerated.
                    foreach (SysFolder type in host.Folders.Where(f => f.FolderID.FolderNodeNumber < -2).ToList())
                        host.Reader.GetFolderFiles(type.FolderID, type.FolderPath);
                    // The same six types in the same order proves that no file is listed twice
                    // across the type folders.
                    Assert.Equal(Written.Keys, host.Files.Select(f => Path.GetExtension(f.Name).Substring(1).ToUpper()));

                    // A scan of all partitions carves again with the same reader, which raises its
                    // Raw Files folder again: each file is found under its type folder once more.
                    host.Files.Clear();
                    // With no CurrentPartitionInfoToScan every partition is scanned, and the
                    // reader left from the first scan carves again.
                    host.Reader.Scan(new FSReaderScanParams { ScanType = ScanType.FullScan });
                    // Only host.Files was cleared, so an exact match means each file was raised
                    // exactly once by this scan.
                    Assert.Equal(Written.Keys, host.Files.Select(f => Path.GetExtension(f.Name).Substring(1).ToUpper()));
                }
                finally
                {
                    // The readers are static: a later scan of all partitions in this process would carve too.
                    VMDKReader.fileSystemReaders.Remove(raw.PartitionID.ReaderId);
                }
            }
        }

        [Fact]
        public void CarvingWithTheReportSettingNamesEveryCarvedFileInTheFilesReport()
        {
            using (Host host = new Host(_images.Folder("raw-carving")))
            {
                PartitionInfo raw = Assert.Single(host.Reader.GetPartitions(new FSReaderScanParams()));
                // A snapshot of the reports already present lets the new report be found by
                // difference; when the directory does not exist yet, the snapshot is empty.
                string[] reportsBefore = Directory.Exists(FAT16Reader.AllCSVReportDirectoryPath) ? Directory.GetFiles(FAT16Reader.AllCSVReportDirectoryPath) : new string[0];
                // The setting is static. It is set only for this scan and reset in finally, so
                // other tests in the collection write no reports.
                ConfigurationSettings.IsCSVReportGeneratedForDataCaving = true;
                try
                {
                    host.Reader.Scan(new FSReaderScanParams { ScanType = ScanType.FullScan, CurrentPartitionInfoToScan = raw });
                }
                finally
                {
                    // The reset runs even when the scan throws, so a failure here cannot leave
                    // reports switched on for later tests.
                    ConfigurationSettings.IsCSVReportGeneratedForDataCaving = false;
                    VMDKReader.fileSystemReaders.Remove(raw.PartitionID.ReaderId);
                }

                // Carving must still raise every file while the report is on.
                Assert.Equal(Written.Keys, host.Files.Select(f => Path.GetExtension(f.Name).Substring(1).ToUpper()));
                // Exactly one new files report must appear; an older report whose name matches the
                // pattern is excluded by the snapshot.
                string report = Assert.Single(Directory.GetFiles(FAT16Reader.AllCSVReportDirectoryPath, "*Scan Report(Files).csv").Except(reportsBefore));
                // Skip(1) drops the header line. The first two columns of each row must be "File"
                // and the file's name, in the order the files were raised; splitting on commas
                // assumes that no name contains a comma.
                Assert.Equal(host.Files.Select(f => "File," + f.Name), File.ReadAllLines(report).Skip(1).Select(l => string.Join(",", l.Split(',').Take(2))));
            }
        }

        // Without the cross-format setting a full scan still forgets the offsets it carved, so a
        // later carving scan in the process skips none.
        [Fact]
        public void FullScanWithoutTheCrossFormatSettingForgetsTheCarvedOffsets()
        {
            // The settings are read-only and write through to the file: the key leaves the memory only.
            NameValueCollection settings = System.Configuration.ConfigurationManager.AppSettings;
            // Reaches the non-public IsReadOnly property and the BaseRemove and BaseAdd methods of
            // NameObjectCollectionBase, since AppSettings refuses changes through its public API.
            Func<string, MemberInfo> member = name => typeof(NameObjectCollectionBase).GetMember(name, BindingFlags.NonPublic | BindingFlags.Instance)[0];
            // The current value is saved so the finally block can put the key back as it was.
            string setting = settings["CrossFormatSupported"];
            ((PropertyInfo)member("IsReadOnly")).SetValue(settings, false);
            ((MethodInfo)member("BaseRemove")).Invoke(settings, new object[] { "CrossFormatSupported" });
            // The key is absent only for this scan, so the scan runs without the cross-format
            // setting.
            using (Host host = new Host(_images.Folder("raw-carving")))
            {
                // Same single raw partition as the other scanning tests.
                PartitionInfo raw = Assert.Single(host.Reader.GetPartitions(new FSReaderScanParams()));
                try
                {
                    // The finally block re-adds the key as a one-item ArrayList, the form
                    // NameValueCollection uses for a key's values, and makes the collection
                    // read-only again even if the scan throws.
                    host.Reader.Scan(new FSReaderScanParams { ScanType = ScanType.FullScan, CurrentPartitionInfoToScan = raw });
                }
                finally
                {
                    ((MethodInfo)member("BaseAdd")).Invoke(settings, new object[] { "CrossFormatSupported", new ArrayList { setting } });
                    ((PropertyInfo)member("IsReadOnly")).SetValue(settings, true);
                    // Removing the reader keeps later all-partition scans in this process from
                    // carving this image.
                    VMDKReader.fileSystemReaders.Remove(raw.PartitionID.ReaderId);
                }

                // All six files are still carved without the setting.
                Assert.Equal(Written.Count, host.Files.Count);
                // The static set of processed offsets is empty after the scan, so a later carving
                // scan skips none of them.
                Assert.Empty(RawDataReader.m_ProcessedDiskOffsets);
            }
        }

        /// <summary>
        /// Rows include near-misses that must be rejected. JPEG's first two bytes followed by FFD9
        /// are rejected, and the BMP header is refused when its fifth field ends in 29 rather than
        /// 28. The MP3 frame bytes count only when the same four bytes recur exactly 417 bytes
        /// later (208 bytes later for the FFF380C4 variant): 418, no repeat, or FFFD as the second
        /// byte all fail. A RIFF header with the AVI tag is not recognised, unlike the WAV, ANI and
        /// CDR tags.
        /// </summary>
        [Theory]
        [InlineData("FFD8FFE00010", 0, "JPEG")]
        [InlineData("FFD8FFD9", 0, null)]
        [InlineData("424D 36240000 00000000 36000000 28000000", 0, "BMP")]
        [InlineData("424D 36240000 00000000 36000000 29000000", 0, null)]
        [InlineData("FFFB90C4", 417, "MP3")]
        [InlineData("FFF380C4", 208, "MP3")]
        [InlineData("FFFB90C4", 418, null)]
        [InlineData("FFFB90C4", 0, null)]
        [InlineData("FFFD90C4", 417, null)]
        [InlineData("494433 0300 00000000", 0, "MP3")]
        [InlineData("D0CF11E0A1B11AE1", 0, "OfficeRawFile")]
        [InlineData("504B0304", 0, "OOXMLFile")]
        [InlineData("52494646 00000000 57415645", 0, "WAV")]
        [InlineData("52494646 00000000 41434F4E", 0, "ANI")]
        [InlineData("52494646 00000000 43445239", 0, "CDR")]
        [InlineData("2142444E 00000000 534D", 0, "PST")]
        [InlineData("2142444E 00000000 534F", 0, "OST")]
        [InlineData("004D524D", 0, "MRW")]
        [InlineData("2E736E64", 0, "AU")]
        [InlineData("435753", 0, "SWF")]
        [InlineData("464F524D 00000000 41494646", 0, "AIFF")]
        [InlineData("5457494E", 0, "VQF")]
        [InlineData("01 4344303031 01", 0, "ISO")]
        [InlineData("2E7261FD", 0, "RA")]
        [InlineData("377ABCAF271C", 0, "SevenZ")]
        [InlineData("EDABEEDB", 0, "RPM")]
        [InlineData("52494646 00000000 41564920", 0, null)]
        public void WindowStartingWithHeaderGivesItsType(string header, int againAt, string expected)
        {
            // againAt: where the header is repeated (an MP3's next frame); 0 for nowhere.
            byte[] window = new byte[1024];
            // The rest of the 1024-byte window stays zero, so only the header and its optional
            // repeat can match.
            Hex(header).CopyTo(window, 0);
            if (againAt > 0)
                Hex(header).CopyTo(window, againAt);

            // The window is passed by ref and the type comes back through typeId; the return value
            // must be true exactly when a type is expected.
            Assert.Equal(expected != null, FileTypeSignatures.IsRawDataFound(ref window, out int typeId));
            // An unrecognised window must leave typeId at 0. FileType has no name for 0, so
            // ToString gives "0".
            Assert.Equal(expected ?? "0", ((FileType)typeId).ToString());
        }

        /// <summary>
        /// The search starts in the first 4096-byte cluster and must find a trailer 100 bytes into
        /// the second. The end is the offset just past the trailer: for JPEG, 4096 + 100 + 2. For
        /// OOXML it is past the 22-byte end-of-central-directory record plus its comment length,
        /// the last two bytes 0500, which is 5. A ZIP trailer does not end a JPEG: the call returns
        /// false and the end is -1.
        /// </summary>
        [Theory]
        [InlineData("JPEG", "FFD9", 4096 + 100 + 2)]
        [InlineData("OOXMLFile", "504B0506 0000 0000 0100 0100 2E000000 10000000 0500", 4096 + 100 + 22 + 5)]
        [InlineData("JPEG", "504B0506", -1)]
        public void TrailerInALaterClusterEndsTheFile(string type, string trailer, long expectedEnd)
        {
            // Three zeroed clusters, so the trailer bytes are the only non-zero data on the disk.
            byte[] disk = new byte[3 * 4096];
            Hex(trailer).CopyTo(disk, 4096 + 100);
            WithDisk(disk, reader =>
            {
                HashSet<long> processed = null;
                bool found = RawDataReader.ValidateFileBounds(reader, 0, 4096, (int)Enum.Parse<FileType>(type), out long end, ref processed);

                // found and end must agree: true with the trailer's end, or false with -1.
                Assert.Equal(expectedEnd >= 0, found);
                Assert.Equal(expectedEnd, end);
            });
        }

        /// <summary>
        /// Each row puts a header at disk offset 1024 and the size-bearing bytes at offset at from
        /// it. BMP reads the little-endian 88130000 at 2 as 5000. For WAV, E8030000 at 4 is 1000,
        /// plus 8 gives 1008. For JPEG, FFD9 at 3000 ends the file at 3002. Two MP3 frames followed
        /// by zeros give 2 × 417. For ID3, the synchsafe size 00001F74 is 31 × 128 + 116 = 4084;
        /// adding the 10-byte tag header gives 4094, where the next frame must start.
        /// </summary>
        [Theory]
        [InlineData("BMP", "424D 00000000 00000000 36000000 28000000", 2, "88130000", 5000)]
        [InlineData("WAV", "52494646 00000000 57415645", 4, "E8030000", 1008)]
        [InlineData("PST", "2142444E 00000000 534D", 184, "204E0000", 20000)]
        [InlineData("JPEG", "FFD8FFE00010", 3000, "FFD9", 3002)]
        [InlineData("MP3", "FFFB90C4", 417, "FFFB90C4", 2 * 417)]
        [InlineData("MP3", "FFF380C4", 208, "FFF380C4", 2 * 208)]
        [InlineData("MP3", "494433 0300 00 00001F74", 4094, "FFFB90C4", 4094 + 417)]
        [InlineData("RA", "2E7261FD", 16, "EA60 00000000 0000 6C00 6C7063", 31)]
        // 110 FAT sectors: the last is listed in the DIFAT sector (sector 0, all zeros), is sector
        // 0 itself and marks all its 128 sectors used.
        [InlineData("OfficeRawFile", "D0CF11E0A1B11AE1", 44, "6E000000", (110 * 128 + 1) * 512)]
        public void CarvedFileSizeComesFromItsHeaderOrTrailer(string type, string header, int at, string bytes, long expectedSize)
        {
            // 64 KiB leaves room after offset 1024 for the largest size the rows expect.
            byte[] disk = new byte[64 * 1024];
            Hex(header).CopyTo(disk, 1024);
            // Written after the header, so when at falls inside the header, these bytes overwrite
            // it.
            Hex(bytes).CopyTo(disk, 1024 + at);

            SysFile file = Carve(disk, 1024, (int)Enum.Parse<FileType>(type), out _);

            Assert.Equal(expectedSize, file.ActualSize);
            // A carved file has a single run. Its VCNOffset is the file's byte offset on disk and
            // its ClusterLength is the size in bytes, not in clusters.
            DataRunAttribute run = Assert.Single((List<DataRunAttribute>)file.VMReaderStream);
            Assert.Equal(1024, run.VCNOffset);
            Assert.Equal(expectedSize, run.ClusterLength);
        }

        [Fact]
        public void MP3FrameRunningPastTheDiskEndEndsTheWalk()
        {
            // The one frame starts 100 bytes before the end: the next cluster cannot be read.
            byte[] disk = new byte[8 * 1024];
            // Only the frame's first four bytes are written; everything after them to the disk's
            // end is zero.
            Hex("FFFB90C4").CopyTo(disk, disk.Length - 100);

            SysFile file = Carve(disk, disk.Length - 100, (int)FileType.MP3, out _);

            // The size is the single frame's length, taken from its header, although only 100
            // bytes of it lie on the disk.
            Assert.Equal(417, file.ActualSize);
        }

        [Theory]
        [InlineData("/word/document.xml", "DOCX")]
        [InlineData("/xl/workbook.xml", "XLSX")]
        [InlineData("/ppt/presentation.xml", "PPTX")]
        [InlineData(null, "OOXMLFile")]
        public void OoxmlPackageIsNamedByItsContentTypes(string partName, string expected)
        {
            // Builds a real ZIP in memory whose only entry is [Content_Types].xml with one
            // Override part, or an unrelated content.xml when partName is null.
            MemoryStream zip = new MemoryStream();
            // leaveOpen is true because ZipArchive writes the central directory when it is
            // disposed; zip must still be readable afterwards for ToArray.
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(partName == null ? "content.xml" : "[Content_Types].xml").Open()))
                writer.Write("<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Override PartName=\"" + partName + "\" ContentType=\"application/xml\"/></Types>");
            byte[] disk = new byte[64 * 1024];
            // The package starts at disk offset 1024 and is followed by zeros.
            zip.ToArray().CopyTo(disk, 1024);

            // Carve passes OOXMLFile in and the refined type comes back through typeId.
            SysFile file = Carve(disk, 1024, (int)FileType.OOXMLFile, out int typeId);

            // The part name picks DOCX, XLSX or PPTX; a package without content types keeps the
            // generic OOXMLFile type.
            Assert.Equal(expected, ((FileType)typeId).ToString());
            // The carved size is the whole ZIP, ending at its end-of-central-directory record.
            Assert.Equal(zip.Length, file.ActualSize);
            // The carved name takes the refined type's lower-cased extension, for example ".docx".
            Assert.EndsWith("." + expected.ToLower(), file.Name);
        }

        private static SysFile Carve(byte[] disk, long offset, int type, out int typeId)
        {
            // Ref and out parameters cannot be used inside a lambda, so the lambda works on these
            // locals and the results are copied out after WithDisk returns.
            SysFile file = null;
            int id = type;
            WithDisk(disk, reader =>
            {
                HashSet<long> processed = null;
                // The processed-offset set is static; clearing it keeps offsets carved by an
                // earlier test or scan from affecting this one.
                RawDataReader.m_ProcessedDiskOffsets.Clear();
                // Carving must succeed; id goes in as the detected type and may come back refined,
                // as for OOXML packages.
                Assert.True(RawDataReader.GenerateFileFromRawData(reader, 4096, offset, out file, ref id, ref processed));
            });
            typeId = id;
            return file;
        }

        private static void WithDisk(byte[] disk, Action<SysReader> use)
        {
            // GetTempFileName creates an empty file with a unique name; its contents are
            // overwritten with the disk below.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, disk);
                // The reader is disposed when use returns, so the file is closed before the delete
                // in finally.
                using (SysReader reader = new SysReader(path))
                    use(reader);
            }
            finally
            {
                // Runs even when an assertion inside use fails, so no temp disk is left behind.
                File.Delete(path);
            }
        }

        private static byte[] Hex(string hex)
        {
            // Spaces in the test data only group fields for reading; Convert.FromHexString throws
            // on an odd number of digits or on a non-hex character.
            return Convert.FromHexString(hex.Replace(" ", ""));
        }
    }
}
