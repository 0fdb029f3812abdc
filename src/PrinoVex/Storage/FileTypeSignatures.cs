using System;
using System.Runtime.CompilerServices;
using System.Text;
using log4net;

namespace PrinoVex.Storage
{
    /// <summary>
    /// Types of the files found by raw carving.
    /// </summary>
    internal class FileTypeIDEnum
    {
        /// <summary>
        /// File types carved from raw data. Values start at 3: RawDataReader.InverseID negates a
        /// type for the node number of its folder, and -1 (orphan folder) and -2 ("Raw Files") are
        /// taken. The enum name is the carved file's name prefix and, lowercased, its extension.
        /// DOC, PPT, XLS, DOCX, XLSX and PPTX are found by refining OfficeRawFile and OOXMLFile.
        /// </summary>
        public enum FileType
        {
            MP3 = 3, OfficeRawFile, OOXMLFile, JPEG, WAV, BMP, PST, OST, MRW, ANI, AU, SWF, AIFF, CDR, VQF, ISO, RA, SevenZ, RPM, DOC, PPT, XLS, DOCX, XLSX, PPTX
        }
    }

    /// <summary>
    /// Signatures of the carved file types: the header that starts a file, the trailer that ends
    /// the types carved up to an end marker, and the MPEG audio frame header.
    /// </summary>
    internal static class FileTypeSignatures
    {
        private static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(FileTypeSignatures));

        /// <summary>
        /// Headers matched as they are: every part (offset, bytes) must be present. JPEG, BMP and
        /// MP3 need more than fixed bytes and are tested apart.
        /// </summary>
        private static readonly (FileTypeIDEnum.FileType Type, (int Offset, byte[] Bytes)[] Parts)[] _headers =
        {
            // Compound File Binary header signature [MS-CFB] 2.2.
            (FileTypeIDEnum.FileType.OfficeRawFile, new[] { (0, new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }) }),
            // OOXML packages are zip archives (ECMA-376 Part 2): a local file header comes first.
            (FileTypeIDEnum.FileType.OOXMLFile, new[] { (0, Ascii("PK\x03\x04")) }),
            // RIFF chunk with its form type.
            (FileTypeIDEnum.FileType.WAV, new[] { (0, Ascii("RIFF")), (8, Ascii("WAVE")) }),
            (FileTypeIDEnum.FileType.ANI, new[] { (0, Ascii("RIFF")), (8, Ascii("ACON")) }),
            (FileTypeIDEnum.FileType.CDR, new[] { (0, Ascii("RIFF")), (8, Ascii("CDR")) }),
            // [MS-PST] 2.2.2.6: dwMagic "!BDN", wMagicClient "SM" (PST) or "SO" (OST).
            (FileTypeIDEnum.FileType.PST, new[] { (0, Ascii("!BDN")), (8, Ascii("SM")) }),
            (FileTypeIDEnum.FileType.OST, new[] { (0, Ascii("!BDN")), (8, Ascii("SO")) }),
            (FileTypeIDEnum.FileType.MRW, new[] { (0, Ascii("\0MRM")) }),
            (FileTypeIDEnum.FileType.AU, new[] { (0, Ascii(".snd")) }),
            // Uncompressed and zlib-compressed SWF.
            (FileTypeIDEnum.FileType.SWF, new[] { (0, Ascii("FWS")) }),
            (FileTypeIDEnum.FileType.SWF, new[] { (0, Ascii("CWS")) }),
            (FileTypeIDEnum.FileType.AIFF, new[] { (0, Ascii("FORM")), (8, Ascii("AIFF")) }),
            (FileTypeIDEnum.FileType.AIFF, new[] { (0, Ascii("FORM")), (8, Ascii("AIFC")) }),
            (FileTypeIDEnum.FileType.VQF, new[] { (0, Ascii("TWIN")) }),
            // ISO 9660 primary volume descriptor (type 1, "CD001", version 1): the carving starts
            // at the descriptor, sector 16 of the image.
            (FileTypeIDEnum.FileType.ISO, new[] { (0, Ascii("\x01" + "CD001" + "\x01")) }),
            (FileTypeIDEnum.FileType.RA, new[] { (0, Ascii(".ra\xFD")) }),
            (FileTypeIDEnum.FileType.SevenZ, new[] { (0, new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }) }),
            // RPM lead magic.
            (FileTypeIDEnum.FileType.RPM, new[] { (0, new byte[] { 0xED, 0xAB, 0xEE, 0xDB }) }),
        };

        /// <summary>
        /// BITMAPINFOHEADER and later DIB header sizes (and the OS/2 BITMAPCOREHEADER's 12).
        /// </summary>
        private static readonly int[] _bmpInfoHeaderSizes = { 12, 40, 52, 56, 64, 108, 124 };

        /// <summary>
        /// Tells whether a window of raw data starts a file of a carved type.
        /// </summary>
        /// <param name="window">Bytes read at a candidate start (DataCaving passes 1024).</param>
        /// <param name="typeId">The FileTypeIDEnum.FileType found; 0 when none.</param>
        /// <returns>true when the window starts with a known header</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsRawDataFound(ref byte[] window, out int typeId)
        {
            typeId = 0;
            try
            {
                foreach (var header in _headers)
                {
                    bool matches = true;
                    foreach (var part in header.Parts)
                        matches = matches && IsMatch(window, part.Offset, part.Bytes);
                    if (matches)
                    {
                        typeId = (int)header.Type;
                        return true;
                    }
                }
                if (IsJPEGHeader(window))
                    typeId = (int)FileTypeIDEnum.FileType.JPEG;
                else if (IsBMPHeader(window))
                    typeId = (int)FileTypeIDEnum.FileType.BMP;
                else if (IsMP3Header(window))
                    typeId = (int)FileTypeIDEnum.FileType.MP3;
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
                typeId = 0;
            }
            return typeId != 0;
        }

        /// <summary>
        /// Looks for the end marker of a type carved up to its trailer: the end of central
        /// directory record of a zip (OOXML) and the EOI marker of a JPEG. The first marker of the
        /// cluster is taken.
        /// </summary>
        /// <param name="typeId">FileTypeIDEnum.FileType of the file being carved.</param>
        /// <param name="cluster">One cluster of the file.</param>
        /// <param name="offset">Position in the cluster just past the end of the file, so the
        /// file's length is the clusters before this one plus offset; the zip record's end may lie
        /// past the cluster.</param>
        /// <returns>true when the cluster holds the end marker</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckTrailerSignature(int typeId, ref byte[] cluster, out int offset)
        {
            offset = 0;
            try
            {
                if (typeId == (int)FileTypeIDEnum.FileType.OOXMLFile)
                {
                    // End of central directory record: 22 bytes, the comment's length at 20.
                    int position = IndexOf(cluster, Ascii("PK\x05\x06"));
                    if (position >= 0)
                    {
                        offset = position + 22;
                        if (position + 22 <= cluster.Length)
                            offset += BitConverter.ToUInt16(cluster, position + 20);
                        return true;
                    }
                }
                else if (typeId == (int)FileTypeIDEnum.FileType.JPEG)
                {
                    // EOI; entropy-coded data never holds 0xFF 0xD9 (a data 0xFF is followed by 0).
                    int position = IndexOf(cluster, new byte[] { 0xFF, 0xD9 });
                    if (position >= 0)
                    {
                        offset = position + 2;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Tells whether an MPEG-1 or MPEG-2 layer III frame header starts at offset: the 11-bit
        /// frame sync, a version and layer that MP3Encoding's tables hold, a bitrate index other
        /// than free (0) and bad (15), and a sampling rate other than reserved. The three header
        /// bytes that carry these fields must lie inside the buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsMP3SignatureFound(ref byte[] buffer, int offset)
        {
            if (buffer == null || offset < 0 || offset + 2 >= buffer.Length)
                return false;
            byte versionAndLayer = buffer[offset + 1];
            int versionBits = (versionAndLayer >> 3) & 0x03;
            int bitrateIndex = buffer[offset + 2] >> 4;
            int samplingRateIndex = (buffer[offset + 2] >> 2) & 0x03;
            return buffer[offset] == 0xFF && (versionAndLayer & 0xE0) == 0xE0 &&
                   (versionBits == 3 || versionBits == 2) &&
                   MP3Encoding.ObtainColumnIndexForBitrates(versionBits & 0x01, (versionAndLayer >> 1) & 0x03) >= 0 &&
                   bitrateIndex != 0 && bitrateIndex != 15 && samplingRateIndex != 3;
        }

        /// <summary>
        /// An ID3v2 tag (ID3v2.4 3.1: "ID3", major version 2 to 4, sync-safe size), or a frame
        /// header whose next frame header follows at the frame's length inside the window.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsMP3Header(byte[] window)
        {
            if (IsMatch(window, 0, Ascii("ID3")) && window.Length >= 10)
                return window[3] >= 2 && window[3] <= 4 && window[4] != 0xFF &&
                       (window[6] | window[7] | window[8] | window[9]) < 0x80;
            if (!IsMP3SignatureFound(ref window, 0))
                return false;
            // Frame length in bytes: samples per frame / 8 * bitrate / sampling rate + padding;
            // layer III has 1152 samples per frame in MPEG-1 and 576 in MPEG-2.
            int versionBit = (window[1] >> 3) & 0x01;
            int column = MP3Encoding.ObtainColumnIndexForBitrates(versionBit, (window[1] >> 1) & 0x03);
            int bitrate = MP3Encoding.BitrateEncoding[window[2] >> 4, column] * 1000;
            int samplingRate = MP3Encoding.FrequencyEncoding[(window[2] >> 2) & 0x03, versionBit];
            int frameLength = (versionBit == 1 ? 144 : 72) * bitrate / samplingRate + ((window[2] >> 1) & 0x01);
            return IsMP3SignatureFound(ref window, frameLength);
        }

        /// <summary>
        /// SOI followed by the marker of a table, an application segment, a comment or a frame
        /// header (ITU-T T.81 B.2), whose segment length is at least 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsJPEGHeader(byte[] window)
        {
            if (window.Length < 6 || window[0] != 0xFF || window[1] != 0xD8 || window[2] != 0xFF)
                return false;
            byte marker = window[3];
            bool isSegmentMarker = marker >= 0xC0 && marker <= 0xFE && !(marker >= 0xD0 && marker <= 0xDA);
            return isSegmentMarker && ((window[4] << 8) | window[5]) >= 2;
        }

        /// <summary>
        /// "BM", reserved words 0, and a known DIB header size at byte 14.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsBMPHeader(byte[] window)
        {
            return window.Length >= 18 && IsMatch(window, 0, Ascii("BM")) &&
                   BitConverter.ToUInt32(window, 6) == 0 &&
                   Array.IndexOf(_bmpInfoHeaderSizes, BitConverter.ToInt32(window, 14)) >= 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsMatch(byte[] buffer, int offset, byte[] bytes)
        {
            return buffer != null && offset + bytes.Length <= buffer.Length &&
                   buffer.AsSpan(offset, bytes.Length).SequenceEqual(bytes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int IndexOf(byte[] buffer, byte[] bytes)
        {
            return buffer == null ? -1 : buffer.AsSpan().IndexOf(bytes);
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.Latin1.GetBytes(text);
        }
    }

    /// <summary>
    /// MPEG audio layer III tables (ISO/IEC 11172-3 and 13818-3), indexed by the fields of a
    /// frame header.
    /// </summary>
    internal static class MP3Encoding
    {
        /// <summary>
        /// Bitrate in kbit/s by [bitrate index, column]: column 0 MPEG-2 (lower sampling
        /// frequencies), column 1 MPEG-1. Index 0 (free format) and 15 (bad) give 0.
        /// </summary>
        public static readonly int[,] BitrateEncoding =
        {
            { 0, 0 }, { 8, 32 }, { 16, 40 }, { 24, 48 }, { 32, 56 }, { 40, 64 }, { 48, 80 }, { 56, 96 },
            { 64, 112 }, { 80, 128 }, { 96, 160 }, { 112, 192 }, { 128, 224 }, { 144, 256 }, { 160, 320 }, { 0, 0 },
        };

        /// <summary>
        /// Sampling rate in Hz by [sampling rate index, version bit]: column 0 MPEG-2, column 1
        /// MPEG-1. Index 3 is reserved and gives 0.
        /// </summary>
        public static readonly int[,] FrequencyEncoding =
        {
            { 22050, 44100 }, { 24000, 48000 }, { 16000, 32000 }, { 0, 0 },
        };

        /// <summary>
        /// Column of BitrateEncoding for a frame header.
        /// </summary>
        /// <param name="versionBit">Low bit of the version ID: 1 MPEG-1, 0 MPEG-2.</param>
        /// <param name="layerBits">Layer description bits: 01 is layer III.</param>
        /// <returns>the column, or -1 for a layer other than III</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ObtainColumnIndexForBitrates(int versionBit, int layerBits)
        {
            return layerBits == 1 ? versionBit & 0x01 : -1;
        }
    }
}
