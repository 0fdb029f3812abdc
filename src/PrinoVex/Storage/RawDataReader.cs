/*
 * Carves files out of raw disk data. Given a start offset where a known signature sits,
 * GenerateFileFromRawData picks a reader by type ID, works out how many bytes belong to the file,
 * and fills a SysFile with a name, timestamps, a size and one data run covering those bytes. Most
 * readers read one cluster and take the length from a header field. MP3 walks frame headers across
 * clusters, Office 97-2003 files follow the compound file's FAT to its last used sector, and OOXML
 * and unlisted types scan forward for a trailer; OOXML content is also unzipped to a temporary
 * folder to tell Word, Excel and PowerPoint apart. All calls share static state: a name counter, a
 * stop flag that the scanning loops poll, a flag that ends carving after the first sweep, and the
 * set of start offsets already carved, which keeps one offset from being carved twice. Each method
 * catches and logs its own exceptions, so failures show up as false or default results.
 */
using TORTEZA.FileSystemItems;
using log4net;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;
using PrinoVex.IO;
using Utilities;

namespace PrinoVex.Storage {
    internal class RawDataReader {

        /// <summary>
        /// Counter appended to every carved file name so names stay distinct.
        /// GenerateFileFromRawData and ConstructRawOfficeFiles both post-increment it, and no shown
        /// code resets it.
        /// </summary>
        static long S_intRawFilesIterator = 0;
        /// <summary>
        /// Polled by the scanning loops in ReadMP3File, ValidateFileBounds,
        /// ParseCompoundFileDirectoryEntry and ParsePropertySetStream, which break out when it is
        /// set. GenerateFileFromRawData clears it on entry, so a stop set before a call starts does
        /// not carry into that call.
        /// </summary>
        internal static volatile bool m_boolIsStopScan = false;
        /// <summary>
        /// Once set, GenerateFileFromRawData returns false at once and leaves its out file null, so
        /// no further files are carved.
        /// </summary>
        internal static volatile bool m_IsFirstSweepThroughVolumeComplete;
        /// <summary>
        /// Start offsets of files carved so far. GenerateFileFromRawData adds an offset only after
        /// a file is found there, and both it and CheckDuplication refuse an offset already in this
        /// set.
        /// </summary>
        internal static HashSet<long> m_ProcessedDiskOffsets = new HashSet<long>();
        /// <summary>
        /// Every method logs its exceptions here instead of letting them escape, so callers see a
        /// false or default result rather than an exception.
        /// </summary>
        private static readonly ILog ErrorLogger = LogManager.GetLogger(typeof(RawDataReader));

        /// <summary>
        /// Checks if the found extension already has a folder underneath the RootFolder
        /// </summary>
        /// <param name="f_intFileTypeID"> File Type ID of the file discovered from the raw data</param>
        /// <param name="p_AllFolders"> Folders created so far</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckIfFolderForExtensionIsCreated(int f_intFileTypeID, ref Dictionary<long, Dictionary<long, object>> p_AllFolders) {
            bool l_boolFolderCreated = false;
            try {
                // The lookup key is the negated type ID (12 becomes -12), so type folders must be
                // stored in p_AllFolders under that same negative key. The ref dictionary is only
                // read, never changed.
                long key = RawDataReader.InverseID(f_intFileTypeID);
                l_boolFolderCreated = p_AllFolders.ContainsKey(key);
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFolderCreated;
        }

        /// <summary>
        /// Calcualtes the inverse of the supplied e_FileTypeID
        /// </summary>
        /// <param name="f_intFileTypeID"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int InverseID(int p_intFileTypeID) {
            try {
                // p - 2p equals -p, so 9 gives 9 - 18 = -9. In the default unchecked context
                // int.MinValue * 2 wraps to 0, so int.MinValue comes back unchanged.
                return p_intFileTypeID - (p_intFileTypeID * 2);
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
                return -1;
            }
        }

        /// <summary>
        /// This function contains the logic to derive the type of file based on raw disk grouping
        /// </summary>
        /// <param name="p_sysStorageReaderInstance"></param>
        /// <param name="p_longClusterSize"></param>
        /// <param name="p_longOffset"></param>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_objFileFromRaw"></param>
        /// <param name="p_intFileTypeID"></param>
        /// <returns>true if found a particular file type</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool GenerateFileFromRawData(ISysReader p_sysStorageReaderInstance,
            long p_longClusterSize,
            long p_longOffset,
            out SysFile p_objFileFromRaw,
            ref int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {

            bool l_boolFoundFile = false;
            long l_longRawDataEndOffset = -1;
            p_objFileFromRaw = null;
            string extension = string.Empty;
            // Cleared on every call, so each carve attempt starts with scanning allowed.
            m_boolIsStopScan = false;
            // Returns before the out file is created, so the caller gets false with a null
            // SysFile.
            if (m_IsFirstSweepThroughVolumeComplete)
                return l_boolFoundFile;

            // A start offset that was already carved is refused, again with a null SysFile; the
            // Count test only skips the lookup when the set is empty.
            if (m_ProcessedDiskOffsets != null && m_ProcessedDiskOffsets.Count > 0) {

                if (m_ProcessedDiskOffsets.Contains(p_longOffset))
                    return false;
            }

            // Created before dispatch so the readers below can set its size and data run. If
            // nothing is found the caller still receives this blank object together with false.
            p_objFileFromRaw = new SysFile();

            try {
                switch (p_intFileTypeID) {
                    case (int)FileTypeIDEnum.FileType.MP3:
                        l_boolFoundFile = ReadMP3File(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_intFileTypeID, out l_longRawDataEndOffset, ref p_hashAllProcessedDiskOffsets);
                        // Frame walking reports false when it stops. A run is still built whenever
                        // at least one frame size has been added to the end value, which started
                        // at -1: the size is one more.
                        if (!l_boolFoundFile && l_longRawDataEndOffset != -1) {
                            l_boolFoundFile = ConvertRawDataClusterToDataRuns((int)FileTypeIDEnum.FileType.MP3, p_objFileFromRaw, p_longOffset, l_longRawDataEndOffset + 1, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                        }
                        break;
                    // The Office reader computes its own end and builds the run itself, so nothing
                    // more is done here.
                    case (int)FileTypeIDEnum.FileType.OfficeRawFile:
                        l_boolFoundFile = ConstructRawOfficeFiles(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, out l_longRawDataEndOffset, ref p_intFileTypeID, p_objFileFromRaw, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // The OOXML reader may change p_intFileTypeID to DOCX, XLSX or PPTX after
                    // looking inside the archive.
                    case (int)FileTypeIDEnum.FileType.OOXMLFile:
                        l_boolFoundFile = ConstructRawOOXMLFiles(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, ref p_intFileTypeID, out l_longRawDataEndOffset, p_objFileFromRaw, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // WAV takes its length from the RIFF size field in the first cluster.
                    case (int)FileTypeIDEnum.FileType.WAV:
                        l_boolFoundFile = ReadRIFFBasedFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.BMP:
                        l_boolFoundFile = ReadBMPFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // PST and OST share one header layout, so the same size reader serves both.
                    case (int)FileTypeIDEnum.FileType.PST:
                    case (int)FileTypeIDEnum.FileType.OST:
                        l_boolFoundFile = ReadPSTFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.MRW:
                        l_boolFoundFile = ReadMRWFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.ANI:
                        l_boolFoundFile = ReadANIFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.AU:
                        l_boolFoundFile = ReadAUFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.SWF:
                        l_boolFoundFile = ReadSWFFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.AIFF:
                        l_boolFoundFile = ReadAIFFFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.CDR:
                        l_boolFoundFile = ReadCDRFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.VQF:
                        l_boolFoundFile = ReadVQFFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.ISO:
                        l_boolFoundFile = ReadISOFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.RA:
                        l_boolFoundFile = ReadRAFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.SevenZ:
                        l_boolFoundFile = Read7ZFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    case (int)FileTypeIDEnum.FileType.RPM:
                        l_boolFoundFile = ReadRPMFile(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_objFileFromRaw, p_intFileTypeID, ref p_hashAllProcessedDiskOffsets);
                        break;
                    // Any other type ID is carved from the start offset to the trailer that
                    // ValidateFileBounds finds, and the run is built from that end offset rather
                    // than from a size.
                    default:
                        l_boolFoundFile = ValidateFileBounds(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_intFileTypeID, out l_longRawDataEndOffset, ref p_hashAllProcessedDiskOffsets);
                        if (l_boolFoundFile)
                            l_boolFoundFile = ConvertRawDataClusterToDataRuns(p_objFileFromRaw, p_longOffset, l_longRawDataEndOffset, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                        break;
                }
                // Naming runs for every found type, Office included, so an author-based name set
                // earlier is replaced here and the counter advances a second time.
                if (l_boolFoundFile) {
                    // The enum member name gives both the stem and the extension: WAV with the
                    // counter at 7 yields "WAV7.wav".
                    extension = ((FileTypeIDEnum.FileType)p_intFileTypeID).ToString();
                    p_objFileFromRaw.Name = extension + (S_intRawFilesIterator++).ToString() + "." + extension.ToLower();
                    // All three timestamps are set to the current date at midnight.
                    p_objFileFromRaw.Created = p_objFileFromRaw.Modified = p_objFileFromRaw.LastAccess = DateTime.Today;
                    m_ProcessedDiskOffsets.Add(p_longOffset);
                }
            }
            catch (Exception ex) {
                // Any exception is logged and the method returns whatever found state it had
                // reached, which is false unless the exception came after the file was found.
                ErrorLogger.Error(ex);
            }
            return l_boolFoundFile;
        }

        /// <summary>
        /// Carve out raw OOXML files from the drive
        /// </summary>
        /// <param name="p_sysStorageReaderInstance"></param>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longClusterSize"></param>
        /// <param name="p_RawDataEndOffset"></param>
        /// <param name="p_intFileTypeID"></param>
        /// <param name="p_objRawFile"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConstructRawOOXMLFiles(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            ref int p_intFileTypeID,
            out long p_RawDataEndOffset,
            SysFile p_objRawFile,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            // Stays -1 unless a trailer is found.
            p_RawDataEndOffset = -1;
            bool l_boolIsFileFound = false;
            try {
                // The trailer search fixes the archive's end. Without it nothing is saved,
                // extracted or cleaned up.
                l_boolIsFileFound = ValidateFileBounds(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_intFileTypeID, out p_RawDataEndOffset, ref p_hashAllProcessedDiskOffsets);
                if (l_boolIsFileFound) {
                    // Writes the carved bytes to the fixed temporary zip path. That path is
                    // shared, so two carves must not run this sequence at the same time.
                    l_boolIsFileFound = SaveOOXmlAsZip(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, p_RawDataEndOffset);
                    // Unpacks the zip just written into the extraction folder, which the next step
                    // reads.
                    l_boolIsFileFound = ExtractOOXMLArchive();
                    if (l_boolIsFileFound) {
                        string l_strExtractedFolderPath = GetExtractFolderPath();
                        // Reads the content-types part to turn the generic OOXML ID into DOCX,
                        // XLSX or PPTX. If nothing matches, the ID is left as it was.
                        ParseContentTypeXML(l_strExtractedFolderPath, ref p_intFileTypeID);
                        // The run spans from the start offset to the trailer offset found above.
                        l_boolIsFileFound = ConvertRawDataClusterToDataRuns(p_objRawFile, p_longOffset, p_RawDataEndOffset, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                    // Removes the zip and the extraction folder after each attempt, whether or not
                    // extraction worked, so the next OOXML carve starts from an empty folder.
                    EmptyTemporaryDirectory();
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsFileFound;
        }

        /// <summary>
        /// Saves the OOXML raw file as a zip file in the Temp directory
        /// </summary>
        /// <param name="p_objSysStorageReader"></param>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longClusterSize"></param>
        /// <param name="p_longEndOffset"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool SaveOOXmlAsZip(ISysReader p_objSysStorageReader, long p_longOffset, long p_longClusterSize, long p_longEndOffset) {
            bool l_boolSaveOOXMLAsZip = false;
            byte[] l_byteBuffer = null;
            try {
                // Getting the path also creates the Temp folder when it is missing.
                string l_strArchivePath = GetTemporaryArchivePath();
                // Reads the whole carve in one call. The length is end minus start cast to int, so
                // a start of 1,000,000 and an end of 1,050,000 read 50,000 bytes.
                l_boolSaveOOXMLAsZip = p_objSysStorageReader.Read(out l_byteBuffer, p_longOffset, (int)(p_longEndOffset - p_longOffset));
                // Overwrites any zip left at the same path.
                File.WriteAllBytes(l_strArchivePath, l_byteBuffer);
                l_boolSaveOOXMLAsZip = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolSaveOOXMLAsZip;
        }

        /// <summary>
        ///  This function would accept the OOXML [Content_Types].xml path and parse it to get the file type ID of the file found
        /// </summary>
        /// <param name="p_strXMLDirectory"></param>
        /// <param name="p_intFileTypeID"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ParseContentTypeXML(string p_strXMLDirectory, ref int p_intFileTypeID) {
            bool l_boolParsedXML = false;
            try {
                // The content-types file sits at the root of the extracted archive.
                string l_strContentTypeXMLFile = p_strXMLDirectory + Path.DirectorySeparatorChar + Common.OOXMLContentTypeName;

                if (File.Exists(l_strContentTypeXMLFile)) {
                    XDocument _XmlDocument = XDocument.Load(l_strContentTypeXMLFile);
                    // OOXML parts declare a default namespace, so element names must include it or
                    // Descendants finds nothing.
                    XNamespace _NameSpace = _XmlDocument.Root.GetDefaultNamespace();
                    // Builds the expanded "{namespace}local" form, which converts to an XName that
                    // matches the namespaced Override elements.
                    var overrideElement = "{" + _NameSpace.ToString() + "}" + Common.OOXMLOverrideElementName;
                    // Casting a missing attribute to string yields null, and the loop below skips
                    // those entries.
                    var PartNames = _XmlDocument.Root.Descendants(overrideElement).Select(DescendantNodes => (String)DescendantNodes.Attribute(Common.OOXMLPartNameAttribute));

                    // Every part name is checked, so the last matching part decides the type.
                    // Within one part the XLSX identifier is tested before PPTX, and PPTX before
                    // DOCX.
                    foreach (var partName in PartNames) {
                        if (partName != null) {
                            if (partName.Contains(Common.XLSXIdentifierInOOXML))
                                p_intFileTypeID = (int)FileTypeIDEnum.FileType.XLSX;
                            else if (partName.Contains(Common.PPTXIdentifierInOOXML))
                                p_intFileTypeID = (int)FileTypeIDEnum.FileType.PPTX;
                            else if (partName.Contains(Common.DOCXIdentifierInOOXML))
                                p_intFileTypeID = (int)FileTypeIDEnum.FileType.DOCX;
                        }
                    }
                    // True whenever the file existed and parsed, even if no identifier matched and
                    // the type ID is unchanged.
                    l_boolParsedXML = true;
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }

            return l_boolParsedXML;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetTemporaryArchivePath() {
            // Relative to the process's current directory, so the location changes if that
            // directory changes.
            string l_strTempPath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + "Temp";
            string l_strArchiveName = "Temp.zip";
            // Created on demand because File.WriteAllBytes needs the folder to exist.
            if (!Directory.Exists(l_strTempPath)) {
                Directory.CreateDirectory(l_strTempPath);
            }
            return l_strTempPath + Path.DirectorySeparatorChar + l_strArchiveName;
        }

        /// <summary>
        /// Gets the local path where OOXML archive is expanded out.
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetExtractFolderPath() {
            // Gives Temp/Temp: the extraction folder sits inside the archive's folder, so one
            // recursive delete of Temp removes both. This method does not create it.
            string l_strTempPath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + "Temp";
            string l_strFolderRawDataRecovery = "Temp";
            return l_strTempPath + Path.DirectorySeparatorChar + l_strFolderRawDataRecovery;
        }

        /// <summary>
        /// Removes the Temporary directory used to store OOXML archive
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EmptyTemporaryDirectory() {
            // Calling this creates Temp if it is missing, just before it is removed.
            string l_strArchivePath = GetTemporaryArchivePath();
            string l_strArchiveDirectory = Path.GetDirectoryName(l_strArchivePath);
            try {
                if (File.Exists(l_strArchivePath))
                    File.Delete(l_strArchivePath);

                // Recursive delete removes the extraction subfolder and everything unzipped into
                // it.
                if (Directory.Exists(l_strArchiveDirectory))
                    Directory.Delete(l_strArchiveDirectory, true);
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
        }

        /// <summary>
        /// Uncompresses OOXML (Word, PowerPoiint and Excel) archive 
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ExtractOOXMLArchive() {
            bool l_boolArchiveExtracted = false;
            try {
                string l_strArchivePath = GetTemporaryArchivePath();
                string l_strDestinationFolder = GetExtractFolderPath();
                // ExtractToDirectory throws when a file it would write already exists, so any
                // earlier extraction is removed first.
                if (Directory.Exists(l_strDestinationFolder)) {
                    Directory.Delete(l_strDestinationFolder, true);
                }
                ZipFile.ExtractToDirectory(l_strArchivePath, l_strDestinationFolder);
                l_boolArchiveExtracted = true;
            }
            catch (Exception ex) {
                // Only the message is logged; the method returns false.
                ErrorLogger.Error(ex.Message);
            }
            return l_boolArchiveExtracted;
        }

        /// <summary>
        /// This function is to derive the file size in case of MP3 file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadMP3File(ISysReader p_sysStorageInstance, long p_longOffset, long p_longClusterSize, int p_intFileTypeID, out long p_RawDataEndOffset, ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            // -1 marks that no frame has been counted yet; each frame adds its size to this value.
            p_RawDataEndOffset = -1;
            bool l_boolDerivedMP3FileSize = true;
            byte[] l_byteDataBuffer = null;
            bool l_boolReadNextCluster = false;
            // Position of the next frame header within the current buffer; it carries over between
            // clusters.
            int l_intSignatureOffset = 0;
            int l_intOffsetInNextFrame = 0;
            int l_intTagSize = 0;

            // The first cluster holds the possible ID3 tag and the first frame.
            l_boolDerivedMP3FileSize = p_sysStorageInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);

            if (l_boolDerivedMP3FileSize) {
                // An ID3v2 tag at the start (ID3v2.4 3.1) moves the first frame search past the
                // whole tag: its 10-byte header, its sync-safe size and a footer if flagged.
                if (l_byteDataBuffer[0] == 'I' && l_byteDataBuffer[1] == 'D' && l_byteDataBuffer[2] == '3') { // Indicates presence of ID3V2 Header
                    // The tag size uses 7 bits from each of bytes 6-9. For example, bytes 00 00 02
                    // 01 give (2 << 7) | 1 = 257, so the tag is 10 + 257 = 267 bytes, or 277 when
                    // flag 0x10 in byte 5 adds a footer.
                    l_intTagSize = 10 + ((l_byteDataBuffer[6] << 21) | (l_byteDataBuffer[7] << 14) | (l_byteDataBuffer[8] << 7) | l_byteDataBuffer[9]) + ((l_byteDataBuffer[5] & 0x10) != 0 ? 10 : 0);
                    l_intSignatureOffset = l_intTagSize;
                }

            }

            // Runs while the last frame step succeeded or a following cluster is pending. It ends
            // when a header is not found, a read fails or stop is requested.
            while (l_boolDerivedMP3FileSize || l_boolReadNextCluster) {
                if (m_boolIsStopScan) {
                    break;
                }
                if (l_boolReadNextCluster) {
                    p_longOffset = p_longOffset + p_longClusterSize;
                    l_boolDerivedMP3FileSize = p_sysStorageInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                    // Set again below from the cluster just read; a failed read (past the disk's
                    // end) leaves it cleared and ends the loop.
                    l_boolReadNextCluster = false;
                    // Each further cluster the MP3 spans is recorded in the caller's set, which is
                    // created if the caller passed null.
                    if (p_hashAllProcessedDiskOffsets == null)
                        p_hashAllProcessedDiskOffsets = new HashSet<long>();
                    if (!p_hashAllProcessedDiskOffsets.Contains(p_longOffset))
                        p_hashAllProcessedDiskOffsets.Add(p_longOffset);
                }
                if (l_boolDerivedMP3FileSize && l_intSignatureOffset > 0 && l_intSignatureOffset >= l_byteDataBuffer.Length - 2) {
                    // A frame header cut by the buffer's end, or a tag that ends past it, is read
                    // from the next buffer, which then starts where it does.
                    p_longOffset += l_intSignatureOffset - p_longClusterSize;
                    l_intSignatureOffset = 0;
                    l_boolReadNextCluster = true;
                }
                else if (l_boolDerivedMP3FileSize) {
                    // One call handles one frame: it checks the header at the current offset,
                    // advances past the frame, and flags a cluster change when the frame runs past
                    // the buffer.
                    l_boolDerivedMP3FileSize = ReadMP3Frames(ref l_byteDataBuffer, out l_boolReadNextCluster, ref l_intSignatureOffset, ref l_intOffsetInNextFrame, ref p_RawDataEndOffset);
                }
            }
            // The tag counts into the size once a frame has been found after it.
            if (p_RawDataEndOffset != -1)
                p_RawDataEndOffset += l_intTagSize;
            // Normally false, because the loop ends when a header is missing. The caller then
            // turns the accumulated end into a size.
            return l_boolDerivedMP3FileSize;
        }

        /// <summary>
        /// Reads MP3 frames though the provided buffer to check for MP3 stream. On locating a valid MP3 stream it reads the frame-size which lets it in finding out the next frame.
        /// If the size falls out of the buffer size then it would restart a new search from the new cluster by deriving the offset of the next frame
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_boolReadNextCluster"></param>
        /// <param name="p_intSignatureOffset"></param>
        /// <param name="p_intOffsetInNextFrame"></param>
        /// <param name="p_longRawDataEndOffset"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadMP3Frames(ref byte[] p_byteDataBuffer, out bool p_boolReadNextCluster, ref int p_intSignatureOffset, ref int p_intOffsetInNextFrame, ref long p_longRawDataEndOffset) {
            bool l_boolReadNextFrame = false;
            p_boolReadNextCluster = false;
            try {

                // Nothing is counted unless a frame signature is present at the current offset.
                l_boolReadNextFrame = FileTypeSignatures.IsMP3SignatureFound(ref p_byteDataBuffer, p_intSignatureOffset);
                if (l_boolReadNextFrame) {
                    int l_intFrameSize = 0;

                    // A frame header in the last two bytes of the buffer cannot be read: false.
                    if (p_intSignatureOffset >= (p_byteDataBuffer.Length - 2)) {
                        return false;
                    }
                    else {
                        // Get the third and fourth we have already started with 0xFFFB for MP3s
                        byte versionAndLayer = (byte)(p_byteDataBuffer[p_intSignatureOffset + 1] & 0x0F);
                        // Bit 3 of header byte 1 is the version bit: 1 means MPEG-1 and selects
                        // the 144 factor below and the frequency table column.
                        byte versionBit = (byte)((p_byteDataBuffer[p_intSignatureOffset + 1] & 0x08) >> 3);
                        // These are the bits we need
                        byte layerBits = (byte)((versionAndLayer & 0x06) >> 1);

                        // High nibble of header byte 2 is the bitrate index.
                        byte bitRateBits = (byte)((p_byteDataBuffer[p_intSignatureOffset + 2] & 0xF0) >> 4);

                        // Bits 2-3 of byte 2 index the sampling rate, and bit 1 is the padding
                        // flag.
                        byte samplingRateFrequencyBits = (byte)((p_byteDataBuffer[p_intSignatureOffset + 2] & 0x0C) >> 2);
                        byte paddingBit = (byte)((p_byteDataBuffer[p_intSignatureOffset + 2] & 0x02) >> 1);

                        int lColumnIndexForBitrates = MP3Encoding.ObtainColumnIndexForBitrates(versionBit, layerBits);
                        int bitRateKbps = MP3Encoding.BitrateEncoding[bitRateBits, lColumnIndexForBitrates];
                        // The rate is looked up by its index and by the version bit.
                        int samplingRate = MP3Encoding.FrequencyEncoding[samplingRateFrequencyBits, versionBit];

                        if (paddingBit == 0) {
                            //The length of the frame, including header, in bytes:  
                            //FrameLengthInBytes = 144 * BitRate / SampleRate + PaddingBit         
                            //(72 for MPEG-2, whose frames hold half the samples; versionBit is 1 for
                            //MPEG-1)
                            l_intFrameSize = (((versionBit == 1 ? 144 : 72) * (bitRateKbps * 1000)) / samplingRate);
                        }
                        else {
                            l_intFrameSize = (((versionBit == 1 ? 144 : 72) * (bitRateKbps * 1000)) / samplingRate) + paddingBit;
                        }
                        // A frame that reaches or passes the buffer's end continues in the next
                        // cluster. For example, a 4096-byte buffer, a frame at 3900 and a size of
                        // 418 leave 418 - 196 = 222, so the next header is looked for at byte 222
                        // of the next buffer.
                        if (!((p_intSignatureOffset + l_intFrameSize) < p_byteDataBuffer.Length)) {
                            p_intOffsetInNextFrame = l_intFrameSize - (p_byteDataBuffer.Length - p_intSignatureOffset);
                            p_intSignatureOffset = p_intOffsetInNextFrame;
                            p_boolReadNextCluster = true;
                        }
                        else {
                            p_boolReadNextCluster = false;
                            p_intOffsetInNextFrame = 0;
                            // The whole frame fits, so the next header follows right after it in
                            // the same buffer.
                            p_intSignatureOffset = p_intSignatureOffset + l_intFrameSize;
                        }
                        // The end grows by every frame size, whether or not the frame crosses a
                        // cluster boundary.
                        p_longRawDataEndOffset = p_longRawDataEndOffset + l_intFrameSize;
                    }
                    l_boolReadNextFrame = true;
                }
                else
                    l_boolReadNextFrame = false;
            }
            catch (Exception ex) {
                // Any exception, such as an out-of-range table index or a division by a zero rate,
                // ends the walk with both flags cleared.
                ErrorLogger.Error(ex);
                l_boolReadNextFrame = false;
                p_boolReadNextCluster = false;
                return l_boolReadNextFrame;
            }
            return l_boolReadNextFrame;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of RIFF-based file such as - WAV
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRIFFBasedFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsRIFFFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // Only the first cluster is read; the RIFF header there gives the whole length.
                l_boolIsRIFFFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsRIFFFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsRIFFFileFound = RawDataReader.ReadRIFFBasedFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsRIFFFileFound) {
                        // The run starts at the signature and spans the size taken from the
                        // header.
                        l_boolIsRIFFFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsRIFFFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRIFFBasedFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolIsFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4; //RIFF Header
                // The little-endian size at byte 4 excludes the 8 bytes of chunk ID and size
                // field, so a field of 36,000 gives a 36,008-byte file.
                f_longFileSizeInBytes = BitConverter.ToInt32(f_byteDataBuffer, l_intIndex);
                f_longFileSizeInBytes = f_longFileSizeInBytes + 8;

                l_boolIsFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size in case of BMP file type
        /// </summary>
        /// <param name="f_byteDataBuffer"></param>
        /// <param name="f_longFileSizeInBytes"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadBMPFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsBMPFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // Only the first cluster is read, since the BMP header states the file size.
                l_boolIsBMPFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsBMPFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsBMPFileFound = RawDataReader.ReadBMPFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsBMPFileFound) {
                        l_boolIsBMPFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsBMPFileFound;
        }

        /// <summary>
        /// This function is to derive the file size in case of BMP file type and SizeLimitCheck
        /// </summary>
        /// <param name="f_byteDataBuffer"></param>
        /// <param name="f_longFileSizeInBytes"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadBMPFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolIsFileSizeFound = false;
            f_longFileSizeInBytes = 0;

            // The limit is 2 * 1024 * 1024 * 10 = 20,971,520 bytes.
            long l_longSizeLimit = 2 * 1024 * 1024 * 10;
            try {
                int l_intIndex = 0;
                l_intIndex += 2; //BMP Header
                // The little-endian 32-bit size at byte 2 is the whole file, header included. A
                // negative value or one over the limit rejects the carve.
                f_longFileSizeInBytes = BitConverter.ToInt32(f_byteDataBuffer, l_intIndex);
                if ((f_longFileSizeInBytes < 0) || (f_longFileSizeInBytes > l_longSizeLimit))
                    return l_boolIsFileSizeFound;
                l_boolIsFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of Outlook based files - PST and OST
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadPSTFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsPSTFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The PST/OST header sits in the first cluster.
                l_boolIsPSTFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsPSTFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsPSTFileFound = RawDataReader.ReadPSTFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsPSTFileFound) {
                        l_boolIsPSTFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsPSTFileFound;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadPSTFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolIsFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 184;
                // The size is the signed little-endian 32-bit value at byte 184; a negative value
                // rejects the carve.
                f_longFileSizeInBytes = BitConverter.ToInt32(f_byteDataBuffer, l_intIndex);

                if (f_longFileSizeInBytes < 0)
                    return l_boolIsFileSizeFound;
                l_boolIsFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of MRW file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadMRWFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsMRWFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The header fields used for the size all lie in the first cluster.
                l_boolIsMRWFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsMRWFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsMRWFileFound = RawDataReader.ReadMRWFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsMRWFileFound) {
                        l_boolIsMRWFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsMRWFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadMRWFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            long l_longDataBlockSize = 0;
            long l_longRecordBlockSize = 0;
            long l_longDataXPos = 0;
            long l_longDataPixArrangement = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4;
                // The index moves 4, 24, 26, then 32. It reads a big-endian 32-bit block size, two
                // big-endian 16-bit values and one byte.
                l_longDataBlockSize = BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex);
                l_intIndex += 20;
                l_longDataXPos = BigEndianConverter.ToUInt16(f_byteDataBuffer, l_intIndex);
                l_intIndex += 2;
                l_longDataPixArrangement = BigEndianConverter.ToUInt16(f_byteDataBuffer, l_intIndex);
                l_intIndex += 6;
                l_longRecordBlockSize = ByteReader.ReadByte(f_byteDataBuffer, l_intIndex);
                // Size is 8 + block + a * b * c / 8. For example, a block of 100, 3000 * 2000 and
                // a byte of 12 give 9,000,000 + 108 = 9,000,108 bytes.
                f_longFileSizeInBytes = (8 + l_longDataBlockSize + (l_longDataXPos * l_longDataPixArrangement * l_longRecordBlockSize / 8));

                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of ANI file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadANIFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsANIFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // Only the first cluster is read; the RIFF-style size field at byte 4 gives the
                // length.
                l_boolIsANIFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsANIFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsANIFileFound = RawDataReader.ReadANIFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsANIFileFound) {
                        l_boolIsANIFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsANIFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadANIFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4;
                // The little-endian size at byte 4 plus 8 for the ID and size field. The sum is
                // formed in 32-bit unsigned arithmetic before widening, so values from 0xFFFFFFF8
                // up wrap to small numbers.
                f_longFileSizeInBytes = f_longFileSizeInBytes + (BitConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + 8u);

                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of AU file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadAUFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsAUFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // Both header words used for the size lie in the first cluster.
                l_boolIsAUFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsAUFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsAUFileFound = RawDataReader.ReadAUFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsAUFileFound) {
                        l_boolIsAUFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsAUFileFound;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadAUFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4;
                // The size is the sum of the big-endian words at bytes 4 and 8; for example 24 and
                // 80,000 give 80,024 bytes.
                f_longFileSizeInBytes = f_longFileSizeInBytes + BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex);
                l_intIndex += 4;
                f_longFileSizeInBytes = f_longFileSizeInBytes + BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex);

                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of SWF file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadSWFFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsSWFFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The SWF header holds the total file length, so one cluster is enough.
                l_boolIsSWFFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsSWFFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsSWFFileFound = RawDataReader.ReadSWFFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsSWFFileFound) {
                        l_boolIsSWFFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsSWFFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadSWFFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4;
                // The little-endian 32-bit value at byte 4 is taken as the whole length.
                f_longFileSizeInBytes = BitConverter.ToUInt32(f_byteDataBuffer, l_intIndex);
                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of AIFF file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadAIFFFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsAIFFFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The size parse below runs on this buffer whatever the read returned.
                l_boolIsAIFFFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                long l_longFileSizeInBytes = 0;
                l_boolIsAIFFFileFound = RawDataReader.ReadAIFFFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                if (l_boolIsAIFFFileFound) {
                    l_boolIsAIFFFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsAIFFFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadAIFFFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4;
                // Big-endian size at byte 4 plus 8: a field of 65,536 gives 65,544 bytes, computed
                // in 32-bit unsigned arithmetic before widening.
                f_longFileSizeInBytes = f_longFileSizeInBytes + (BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + 8u);

                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of CDR file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadCDRFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsCDRFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // One cluster is read and its header size field gives the length.
                l_boolIsCDRFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsCDRFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsCDRFileFound = RawDataReader.ReadCDRFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsCDRFileFound) {
                        l_boolIsCDRFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsCDRFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadCDRFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 4;
                // Same layout as ANI: little-endian size at byte 4 plus 8 bytes of chunk header.
                f_longFileSizeInBytes = f_longFileSizeInBytes + (BitConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + 8u);

                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of VQF file
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadVQFFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsVQFFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The marker searched for below must lie within this first cluster.
                l_boolIsVQFFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsVQFFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsVQFFileFound = RawDataReader.ReadVQFFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsVQFFileFound) {
                        l_boolIsVQFFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsVQFFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadVQFFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                // Finds the first place where the four checked bytes appear; the size words follow
                // right after it. Without a match the index stays 0 and the words at bytes 0 and 4
                // are used.
                for (int i = 0; i < (f_byteDataBuffer.Length - 4); i++) {
                    if (f_byteDataBuffer[i] == 0x44 && f_byteDataBuffer[i + 1] == 0x53 && f_byteDataBuffer[i + 2] == 0x49 && f_byteDataBuffer[i + 3] == 0x5A) {
                        l_intIndex = i + 4;
                        break;
                    }
                }
                f_longFileSizeInBytes = f_longFileSizeInBytes + BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex);
                l_intIndex = l_intIndex + 4;
                // For a marker at byte 40: the index is 44 with a first word of 1000, then 48 with
                // a second word of 50,000, so the size is 1000 + 50,000 + 48 + 4 = 51,052.
                f_longFileSizeInBytes = f_longFileSizeInBytes + (BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + l_intIndex + 4);

                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }


        /// <summary>
        /// This function is to derive the file size and data-runs in case of ISO file type
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadISOFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsISOFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The block count read below lies in the first cluster.
                l_boolIsISOFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsISOFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsISOFileFound = RawDataReader.ReadISOFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsISOFileFound) {
                        l_boolIsISOFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsISOFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadISOFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 80;
                f_longFileSizeInBytes = f_longFileSizeInBytes + BitConverter.ToUInt32(f_byteDataBuffer, l_intIndex);
                // The 32-bit count at byte 80 times 2048, minus 32,768. For example, 100,000 gives
                // 204,767,232 bytes; counts under 16 go negative and are refused.
                f_longFileSizeInBytes = (f_longFileSizeInBytes * 2048) - 32768;
                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of RA file type
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRAFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsRAFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // Both the checked bytes and the scan below must fit in this one cluster.
                l_boolIsRAFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsRAFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsRAFileFound = RawDataReader.ReadRAFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsRAFileFound) {
                        l_boolIsRAFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsRAFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRAFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;

                // The size is only derived when bytes 16-17 match; otherwise the method returns
                // false with a size of 0.
                if (f_byteDataBuffer[16] == 0xEA && f_byteDataBuffer[17] == 0x60) {
                    l_intIndex = 18;
                    // The big-endian word at 18 plus 26; a word of 500 starts the size at 526.
                    f_longFileSizeInBytes = BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + 4 + l_intIndex + 4;
                    l_intIndex = l_intIndex + 4;
                    // Adds one byte per step until the three checked bytes appear. With the word
                    // at 500 and the match at index 30, eight steps from 22 plus the final 1 give
                    // 535. With no match the index leaves the buffer, and the exception is logged
                    // with false returned.
                    while (!(f_byteDataBuffer[l_intIndex] == 0x6C && f_byteDataBuffer[l_intIndex + 1] == 0x70 && f_byteDataBuffer[l_intIndex + 2] == 0x63))
                    {
                        f_longFileSizeInBytes += 1;
                        l_intIndex += 1;
                    }
                    f_longFileSizeInBytes += 1;
                    if (f_longFileSizeInBytes < 0)
                        return l_boolFileSizeFound;
                    l_boolFileSizeFound = true;
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of 7Z file type
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Read7ZFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsSevenZFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The 32-bit field at byte 12 lies in the first cluster.
                l_boolIsSevenZFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsSevenZFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsSevenZFileFound = RawDataReader.Read7ZFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsSevenZFileFound) {
                        l_boolIsSevenZFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsSevenZFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool Read7ZFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 12;

                // The little-endian word at byte 12 plus 16 plus 70; a value of 1000 gives 1,086
                // bytes.
                f_longFileSizeInBytes = BitConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + 16u + 70u;
                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to derive the file size and data-runs in case of RPM file formats
        /// </summary>
        /// <param name="p_byteDataBuffer"></param>
        /// <param name="p_longFileSizeInBytes"></param>
        /// <returns>true if file size has been successfully derived</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRPMFile(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            SysFile p_objFileFromRaw,
            int p_intFileTypeID,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsRPMFileFound = false;
            byte[] l_byteDataBuffer = null;
            try {
                // The size field at byte 332 lies in the first cluster, provided the cluster holds
                // at least 336 bytes.
                l_boolIsRPMFileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsRPMFileFound) {
                    long l_longFileSizeInBytes = 0;
                    l_boolIsRPMFileFound = RawDataReader.ReadRPMFileSize(ref l_byteDataBuffer, out l_longFileSizeInBytes);
                    if (l_boolIsRPMFileFound) {
                        l_boolIsRPMFileFound = ConvertRawDataClusterToDataRuns(p_intFileTypeID, p_objFileFromRaw, p_longOffset, l_longFileSizeInBytes, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsRPMFileFound;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ReadRPMFileSize(ref byte[] f_byteDataBuffer, out long f_longFileSizeInBytes) {
            bool l_boolFileSizeFound = false;
            f_longFileSizeInBytes = 0;
            try {
                int l_intIndex = 0;
                l_intIndex += 332;

                // Size of Header + Size of Header Structure
                f_longFileSizeInBytes = (BigEndianConverter.ToUInt32(f_byteDataBuffer, l_intIndex) + 4504u);
                if (f_longFileSizeInBytes < 0)
                    return l_boolFileSizeFound;
                l_boolFileSizeFound = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolFileSizeFound;
        }

        /// <summary>
        /// This function is to read file size & other meta-data of Office 97-2003 Raw Files
        /// </summary>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longClusterSize"></param>
        /// <param name="f_longRawDataEnd"></param>
        /// <param name="p_intFileTypeID"></param>
        /// <param name="p_objFileFromRaw"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConstructRawOfficeFiles(ISysReader p_sysStorageReaderInstance,
            long p_longOffset,
            long p_longClusterSize,
            out long f_longRawDataEnd,
            ref int p_intFileTypeID,
            SysFile p_objFileFromRaw,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolIsFileFound = false;
            string l_strFileAuthor = string.Empty;
            string l_appName = string.Empty;
            f_longRawDataEnd = -1;
            // Reads the author, the application name and the end disk position from the compound
            // file headers.
            l_boolIsFileFound = ReadRawOffice97_2003Files(p_sysStorageReaderInstance, p_longOffset, p_longClusterSize, out f_longRawDataEnd, out l_strFileAuthor, out l_appName);
            // The application name picks DOC, PPT or XLS; with no match the ID stays as the
            // generic Office type passed in.
            if (l_appName.Contains("Word"))
                p_intFileTypeID = (int)FileTypeIDEnum.FileType.DOC;
            else if (l_appName.Contains("PowerPoint"))
                p_intFileTypeID = (int)FileTypeIDEnum.FileType.PPT;
            else if (l_appName.Contains("Excel"))
                p_intFileTypeID = (int)FileTypeIDEnum.FileType.XLS;

            var extension = ((FileTypeIDEnum.FileType)p_intFileTypeID).ToString();
            // Characters not allowed in file names become separators. Joining with "_" turns an
            // author of "A/B" into "A_B", and an empty author leaves just the counter.
            string l_strAuthorForName = string.Join("_", (l_strFileAuthor ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
            p_objFileFromRaw.Name = l_strAuthorForName + (S_intRawFilesIterator++).ToString() + "." + extension.ToLower();

            // The reader gives the end as a disk position, as the OOXML path has it. A file whose
            // FAT could not be read has no end and is not carved.
            l_boolIsFileFound = l_boolIsFileFound && f_longRawDataEnd > p_longOffset &&
                ConvertRawDataClusterToDataRuns(p_objFileFromRaw, p_longOffset, f_longRawDataEnd, p_longClusterSize, ref p_hashAllProcessedDiskOffsets);
            return l_boolIsFileFound;
        }

        /// <summary>
        /// Function to Read Properties (Author, Application Name) and the end of a Raw Office 97-2003 File
        /// </summary>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longClusterSize"></param>
        /// <param name="p_strFileAuthor"></param>
        /// <param name="p_strOfficeApp"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadRawOffice97_2003Files(ISysReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, out long p_longRawDataEndOffset, out string p_strFileAuthor, out string p_strOfficeApp) {
            p_longRawDataEndOffset = 0;
            p_strFileAuthor = string.Empty;
            p_strOfficeApp = string.Empty;
            bool l_boolIsOffice97_2003FileFound = false;
            byte[] l_byteDataBuffer = null;
            int l_intIndex = 0;
            long l_longPropertyStreamLength = 0;
            int l_intPropertyStreamStartSector = 0;

            try {
                l_boolIsOffice97_2003FileFound = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                if (l_boolIsOffice97_2003FileFound) {
                    // Byte 48 of the compound file header holds the first directory sector number.
                    l_intIndex = 48;
                    int SectorLocationOfDirectoryStream = BitConverter.ToInt32(l_byteDataBuffer, l_intIndex);
                    // Sector n begins after the 512-byte header, at (n + 1) * 512; sector 10 lies
                    // 5,632 bytes past the file's start.
                    long DirectoryStreamOffset = ((SectorLocationOfDirectoryStream + 1) * 512);
                    DirectoryStreamOffset += p_longOffset;    // Moving to the offset of the cluster being investigated

                    // Yields the summary stream's start sector and length. Both stay 0 when no
                    // entry matches.
                    ParseCompoundFileDirectoryEntry(p_sysStorageReaderInstance, DirectoryStreamOffset, (int)p_longClusterSize, out l_intPropertyStreamStartSector, out l_longPropertyStreamLength);

                    // Uses the same (n + 1) * 512 placement for the stream's start sector.
                    long PropertySetStreamOffset = ((l_intPropertyStreamStartSector + 1) * 512);
                    PropertySetStreamOffset += p_longOffset;

                    // The author and application name come from this stream; the file type and
                    // name depend on them.
                    ParsePropertySetStream(p_sysStorageReaderInstance, PropertySetStreamOffset, l_longPropertyStreamLength, out p_strFileAuthor, out p_strOfficeApp);

                    // The file ends with the last sector its last FAT sector marks used (MS-CFB
                    // 2.2-2.5). Sectors are 4096 bytes in version 4 and 512 in version 3. FAT
                    // sectors are listed from byte 76 of the header, 109 of them, then in DIFAT
                    // sectors whose last 4 bytes give the next DIFAT sector.
                    int l_intSectorSize = l_byteDataBuffer[26] == 4 ? 4096 : 512;
                    // Byte 44 holds the number of FAT sectors, and only the last one is needed to
                    // find the end.
                    int l_intLastFATSector = BitConverter.ToInt32(l_byteDataBuffer, 44) - 1;
                    // Its entry starts at byte 76 of the header. With 512-byte sectors and 120 FAT
                    // sectors, the index is 119, the entry is at 76 + 476 = 552, and the loop
                    // below moves it to byte 40 of the first DIFAT sector.
                    int l_intEntry = 76 + 4 * l_intLastFATSector, l_intEntriesEnd = 512, l_intNextDIFAT = 68;
                    byte[] l_byteSector = l_byteDataBuffer;
                    // Each pass drops the bytes held by the current list and reads the next DIFAT
                    // sector. The header supplies the first DIFAT sector number at byte 68.
                    while (l_intEntry >= l_intEntriesEnd) {
                        l_intEntry -= l_intEntriesEnd;
                        p_sysStorageReaderInstance.Read(out l_byteSector, p_longOffset + (BitConverter.ToUInt32(l_byteSector, l_intNextDIFAT) + 1L) * l_intSectorSize, l_intSectorSize);
                        // A DIFAT sector holds entries up to its last 4 bytes, which point to the
                        // next DIFAT sector; 508 entry bytes for a 512-byte sector.
                        l_intEntriesEnd = l_intNextDIFAT = l_intSectorSize - 4;
                    }
                    // Reads the last FAT sector itself, whose number sits at the computed entry.
                    p_sysStorageReaderInstance.Read(out l_byteSector, p_longOffset + (BitConverter.ToUInt32(l_byteSector, l_intEntry) + 1L) * l_intSectorSize, l_intSectorSize);
                    int l_intLastUsed = l_intSectorSize / 4 - 1;
                    // Trailing entries holding 0xFFFFFFFF are skipped from the back, so
                    // l_intLastUsed ends on the last entry that is not 0xFFFFFFFF.
                    while (l_intLastUsed > 0 && BitConverter.ToUInt32(l_byteSector, 4 * l_intLastUsed) == 0xFFFFFFFF)
                        l_intLastUsed--;
                    // Entry e of FAT sector f describes sector f * (size / 4) + e, which ends at
                    // (that + 2) * size. With 512-byte sectors, FAT sector 0 and last entry 90,
                    // the file ends 92 * 512 = 47,104 bytes past its start.
                    p_longRawDataEndOffset = p_longOffset + ((long)l_intLastFATSector * (l_intSectorSize / 4) + l_intLastUsed + 2) * l_intSectorSize;

                    l_boolIsOffice97_2003FileFound = true;
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolIsOffice97_2003FileFound;
        }

        /// <summary>
        /// This reads the Compound File Directory Entry and provides the offset and size of the PropertySetStream
        /// </summary>
        /// <param name="p_sysStorageReaderInstance"></param>
        /// <param name="Offset"></param>
        /// <param name="p_PropertyStreamStartSector"></param>
        /// <param name="p_PropertyStreamLength"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ParseCompoundFileDirectoryEntry(ISysReader p_sysStorageReaderInstance, long Offset, int p_intClusterSize, out int p_PropertyStreamStartSector, out long p_PropertyStreamLength) {
            p_PropertyStreamLength = 0;
            p_PropertyStreamStartSector = 0;
            bool l_boolParseCompoundFileDirectoryEntry = false;
            byte[] l_byteDataBuffer = null;
            int l_intIndex = 0;
            string l_strPropertySetStreamName = "SummaryInformation";

            try {
                // Only one cluster of directory entries is read, so a matching entry further on is
                // not found.
                l_boolParseCompoundFileDirectoryEntry = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, Offset, p_intClusterSize);
                // Directory entries are 128 bytes each; a 4096-byte cluster holds 32 of them.
                while (l_intIndex + 128 <= p_intClusterSize) {
                    if (m_boolIsStopScan) {
                        break;
                    }
                    if (l_byteDataBuffer[l_intIndex] == 0x05 && l_byteDataBuffer[l_intIndex + 1] == 0x00) {
                        // Names are UTF-16LE. Reading them as ASCII and dropping the NULs leaves
                        // the plain text; 38 bytes after the 0x05 character cover 18 characters
                        // and a terminator.
                        String l_fileName = Encoding.ASCII.GetString(l_byteDataBuffer, l_intIndex + 2, 38).Replace("\0", "").Trim();

                        // Current Entry is PropertySetStream
                        if (l_fileName.Equals(l_strPropertySetStreamName)) {
                            // The start sector is at entry byte 116 and the 64-bit stream size at
                            // byte 120.
                            l_intIndex += 116;
                            p_PropertyStreamStartSector = BitConverter.ToInt32(l_byteDataBuffer, l_intIndex);
                            l_intIndex += 4;
                            p_PropertyStreamLength = BitConverter.ToInt64(l_byteDataBuffer, l_intIndex);
                            break;
                        }
                    }
                    l_intIndex += 128;
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolParseCompoundFileDirectoryEntry;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ParsePropertySetStream(ISysReader p_sysStorageReaderInstance, long p_longPropertySetOffset, long p_longPropertyStreamLength, out string p_strAuthor, out string p_strOfficeApp) {
            p_strAuthor = string.Empty;
            p_strOfficeApp = string.Empty;
            bool l_boolParsePropertySetStream = false;
            byte[] l_byteDataBuffer = null;
            int l_intIndex = 0;

            try {
                // Reads exactly the stream length from the directory entry. A length of 0, when no
                // entry matched, gives an empty read.
                l_boolParsePropertySetStream = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longPropertySetOffset, (int)p_longPropertyStreamLength);


                // Byte 44 of the property set header holds the offset of the first section.
                l_intIndex += 44;
                int l_intPropertyOffset = BitConverter.ToInt32(l_byteDataBuffer, l_intIndex);
                l_intIndex = l_intPropertyOffset;
                l_intIndex += 8;    // We start with pT under PropertyIdentifierandOffset and should go to Property Value in each Propertyidentifier and offset
                while (l_intIndex < p_longPropertyStreamLength) {
                    if (m_boolIsStopScan) {
                        break;
                    }
                    int l_intPropertyValueOffset = 0;
                    // This identifier's value goes to the application name, and the loop stops
                    // there, so pairs listed after it are not looked at.
                    if (l_byteDataBuffer[l_intIndex] == 0x12 && l_byteDataBuffer[l_intIndex + 1] == 0x00 && l_byteDataBuffer[l_intIndex + 2] == 0x00 && l_byteDataBuffer[l_intIndex + 3] == 0x00) {
                        l_intIndex += 4;
                        l_intPropertyValueOffset = BitConverter.ToInt32(l_byteDataBuffer, l_intIndex);
                        ReadPropertyValue(ref l_byteDataBuffer, l_intPropertyOffset, l_intPropertyValueOffset, out p_strOfficeApp);
                        l_intIndex += 4;
                        break;
                    }
                    else if (l_byteDataBuffer[l_intIndex] == 0x04 && l_byteDataBuffer[l_intIndex + 1] == 0x00 && l_byteDataBuffer[l_intIndex + 2] == 0x00 && l_byteDataBuffer[l_intIndex + 3] == 0x00) {
                        l_intPropertyValueOffset = BitConverter.ToInt32(l_byteDataBuffer, l_intIndex + 4);
                        ReadPropertyValue(ref l_byteDataBuffer, l_intPropertyOffset, l_intPropertyValueOffset, out p_strAuthor);
                    }
                    // Each identifier and offset pair takes 8 bytes.
                    l_intIndex += 8;
                }
                l_boolParsePropertySetStream = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolParsePropertySetStream;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadPropertyValue(ref byte[] f_byteDataBuffer, int f_intPropertySectionOffset, int f_intPropertyValueOffset, out string Value) {
            Value = string.Empty;
            bool l_boolReadPropertyValue = false;
            // Value offsets are relative to the section start; a section at 48 with a value offset
            // of 200 puts the value at 248.
            int l_intIndex = f_intPropertySectionOffset + f_intPropertyValueOffset;

            try {
                // Only values whose first four bytes match this type tag are read. Any other type
                // leaves the value empty.
                if (f_byteDataBuffer[l_intIndex] == 0x1e && f_byteDataBuffer[l_intIndex + 1] == 0x00 && f_byteDataBuffer[l_intIndex + 2] == 0x00 && f_byteDataBuffer[l_intIndex + 3] == 0x00) {
                    l_intIndex += 4;
                    // A 32-bit byte count follows the type tag, and the text starts right after
                    // it.
                    int Size = BitConverter.ToInt32(f_byteDataBuffer, l_intIndex);
                    l_intIndex += 4;

                    // Padding NULs and surrounding spaces are removed from the text.
                    Value = Encoding.ASCII.GetString(f_byteDataBuffer, l_intIndex, Size).Replace("\0", "").Trim();
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolReadPropertyValue;
        }

        /// <summary>
        /// Function to ensure that buffer lenght did not cross the Max Raw Carving size limit.
        /// </summary>
        /// <param name="p_sysStorageReaderInstance"></param>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longClusterSize"></param>
        /// <param name="p_intFileTypeID"></param>
        /// <param name="p_RawDataEndOffset"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ValidateFileBounds(ISysReader p_sysStorageReaderInstance, long p_longOffset, long p_longClusterSize, int p_intFileTypeID, out long p_RawDataEndOffset, ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            p_RawDataEndOffset = -1;
            bool l_boolValidateEndOfRawDataCluster = false;
            byte[] l_byteDataBuffer = null;
            int l_intSignatureOffset = 0;
            int l_intClusterCounter = 0;
            long l_longOriginalOffset = p_longOffset;
            try {
                // Reads at most the configured carve limit. With a limit of 1,048,576 bytes and
                // 4096-byte clusters, that is 256 clusters before giving up with false.
                while ((l_intClusterCounter * p_longClusterSize) < ConfigurationSettings.MaxSizeForCarving) {
                    if (m_boolIsStopScan) {
                        break;
                    }
                    // A failed read only skips that cluster; the scan goes on to the next one.
                    l_boolValidateEndOfRawDataCluster = p_sysStorageReaderInstance.Read(out l_byteDataBuffer, p_longOffset, (int)p_longClusterSize);
                    if (l_boolValidateEndOfRawDataCluster) {
                        l_boolValidateEndOfRawDataCluster = FileTypeSignatures.CheckTrailerSignature(p_intFileTypeID, ref l_byteDataBuffer, out l_intSignatureOffset);
                        if (l_boolValidateEndOfRawDataCluster) {
                            // The end is the original start plus whole clusters passed plus the
                            // offset the trailer check reports. A match at byte 100 of the third
                            // cluster gives start + 8192 + 100.
                            p_RawDataEndOffset = l_longOriginalOffset + ((l_intClusterCounter * p_longClusterSize) + l_intSignatureOffset);
                            break;
                        }
                    }
                    l_intClusterCounter++;
                    // Advances one cluster. The counter and the offset move together so the end
                    // can be rebuilt from the original start.
                    p_longOffset = p_longOffset + p_longClusterSize;
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolValidateEndOfRawDataCluster;
        }

        /// <summary>
        /// Converts the Raw File Clusters to Data Runs for MultiImage carving
        /// </summary>
        /// <param name="p_objFileFromRaw"></param>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longRawDataEnd"></param>
        /// <param name="p_longDiskClusterSize"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConvertRawDataClusterToDataRuns(SysFile p_objFileFromRaw,
            long p_longOffset,
            long p_longRawDataEnd,
            long p_longDiskClusterSize,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolConvertDone = false;
            try {
                List<DataRunAttribute> l_lstDataRuns = new List<DataRunAttribute>();
                DataRunAttribute l_objDataRun = new DataRunAttribute();
                l_objDataRun.VCNOffset = p_longOffset;
                // The single run covers end minus start in bytes. A start of 1,000,000 and an end
                // of 1,008,292 give 8,292.
                l_objDataRun.ClusterLength = p_longRawDataEnd - p_longOffset;
                if (l_lstDataRuns == null)
                    l_lstDataRuns = new List<DataRunAttribute>();
                if (l_lstDataRuns != null)
                    l_lstDataRuns.Add(l_objDataRun);
                // The size on disk and the actual size are both the carved byte count, since the
                // bytes are taken as one contiguous block.
                p_objFileFromRaw.SizeOnDisk = p_objFileFromRaw.ActualSize = p_longRawDataEnd - p_longOffset;
                // The run list replaces any list the file already had.
                p_objFileFromRaw.VMReaderStream = l_lstDataRuns;
                l_boolConvertDone = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolConvertDone;
        }

        /// <summary>
        /// Converts the Raw File Clusters to Data Runs for Single Image carving
        /// </summary>
        /// <param name="p_intFileTypeID"></param>
        /// <param name="p_objFileFromRaw"></param>
        /// <param name="p_longOffset"></param>
        /// <param name="p_longFileSize"></param>
        /// <param name="p_longDiskClusterSize"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool ConvertRawDataClusterToDataRuns(int p_intFileTypeID,
            SysFile p_objFileFromRaw,
            long p_longOffset,
            long p_longFileSize,
            long p_longDiskClusterSize,
            ref HashSet<long> p_hashAllProcessedDiskOffsets) {
            bool l_boolConvertDone = false;
            long l_longClusterLength = 0;

            // The listed types use the header-derived size as their run length. Any other type
            // gets a run length of 0 while its file sizes are still set.
            switch (p_intFileTypeID) {
                case (int)FileTypeIDEnum.FileType.MP3:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.WAV:
                case (int)FileTypeIDEnum.FileType.JPEG:
                case (int)FileTypeIDEnum.FileType.BMP:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.PST:
                case (int)FileTypeIDEnum.FileType.OST:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.MRW:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.ANI:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.AU:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.SWF:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.AIFF:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.CDR:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.VQF:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.ISO:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.RA:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.SevenZ:
                    l_longClusterLength = p_longFileSize;
                    break;
                case (int)FileTypeIDEnum.FileType.RPM:
                    l_longClusterLength = p_longFileSize;
                    break;
                default:
                    break;
            }
            try {
                List<DataRunAttribute> l_lstDataRuns = new List<DataRunAttribute>();
                DataRunAttribute l_objDataRun = new DataRunAttribute();
                l_objDataRun.VCNOffset = p_longOffset;
                l_objDataRun.ClusterLength = l_longClusterLength;
                // Both sizes take the derived size, whatever the run length chosen above.
                p_objFileFromRaw.SizeOnDisk = p_objFileFromRaw.ActualSize = p_longFileSize;
                if (l_lstDataRuns == null)
                    l_lstDataRuns = new List<DataRunAttribute>();
                if (l_lstDataRuns != null)
                    l_lstDataRuns.Add(l_objDataRun);
                // One run from the signature offset, as in the end-offset overload; the cluster
                // size is not used to round the length.
                p_objFileFromRaw.VMReaderStream = l_lstDataRuns;
                int l_intTokenID = (int)(p_longOffset + p_longFileSize) / (int)p_longDiskClusterSize;
                l_boolConvertDone = true;
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }
            return l_boolConvertDone;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CheckDuplication(long p_longOffset) {
            // True means the offset has not been carved yet. The test matches the one
            // GenerateFileFromRawData applies at entry.
            bool l_boolNewRecord = true;
            try {
                if ((m_ProcessedDiskOffsets != null) && (m_ProcessedDiskOffsets.Count > 0)) {
                    if (m_ProcessedDiskOffsets.Contains(p_longOffset)) l_boolNewRecord = false;
                }
            }
            catch (Exception ex) {
                ErrorLogger.Error(ex);
            }

            return l_boolNewRecord;
        }
    }
}
