using System;

namespace PrinoVex.Storage
{
    // Placeholder: the carving issue writes these for real.
    internal class FileTypeIDEnum
    {
        public enum FileType
        {
            MP3 = 3, OfficeRawFile, OOXMLFile, JPEG, WAV, BMP, PST, OST, MRW, ANI, AU, SWF, AIFF, CDR, VQF, ISO, RA, SevenZ, RPM, DOC, PPT, XLS, DOCX, XLSX, PPTX
        }
    }

    internal static class FileTypeSignatures
    {
        public static bool IsRawDataFound(ref byte[] window, out int typeId) { throw new NotImplementedException(); }
        public static bool CheckTrailerSignature(int typeId, ref byte[] cluster, out int offset) { throw new NotImplementedException(); }
        public static bool IsMP3SignatureFound(ref byte[] buffer, int offset) { throw new NotImplementedException(); }
    }

    internal static class MP3Encoding
    {
        public static int[,] BitrateEncoding;
        public static int[,] FrequencyEncoding;
        public static int ObtainColumnIndexForBitrates(int versionBit, int layerBits) { throw new NotImplementedException(); }
    }
}
