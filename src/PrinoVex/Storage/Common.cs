namespace PrinoVex.Storage
{
    /// <summary>
    /// Constants shared by the storage readers.
    /// </summary>
    internal static class Common
    {
        /// <summary>Number of tasks that search a disk for lost boot sectors at once.</summary>
        public const int ItemConcurrency = 4;
        /// <summary>Label prefix of a raw (data-carving) partition; its index follows.</summary>
        public const string DefaultPartitionLabel = "Raw-Partition";
        public const string DeviceMediaType = "VMDK";

        // Names inside an OOXML package (ECMA-376 Part 2): the content-types part, its Override
        // element and PartName attribute, and the folders that tell a workbook, a presentation
        // and a document apart.
        public const string OOXMLContentTypeName = "[Content_Types].xml";
        public const string OOXMLOverrideElementName = "Override";
        public const string OOXMLPartNameAttribute = "PartName";
        public const string XLSXIdentifierInOOXML = "/xl/";
        public const string PPTXIdentifierInOOXML = "/ppt/";
        public const string DOCXIdentifierInOOXML = "/word/";
    }
}
