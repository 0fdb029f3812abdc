/*
 * Holds the typed form of a disk descriptor's extent lines and the enums their fields use. Parse
 * turns one text line into an immutable ExtentDescriptor. Because every field is readonly,
 * SetOffset builds a copy with a new start offset instead of changing the existing one.
 */
namespace ReaderVMDK.CoreVMDK {
    using System;

    /// <summary>
    /// The first member, None, is the enum's default value when no other value is assigned.
    /// </summary>
    internal enum DiskCreateType
    {
        None,
        FullDevice,
        MonolithicFlat,
        MonolithicSparse,
        PartitionedDevice,
        StreamOptimized,
        TwoGbMaxExtentFlat,
        TwoGbMaxExtentSparse,
        Vmfs,
        VmfsPassthroughRawDeviceMap,
        VmfsRaw,
        VmfsRawDeviceMap,
        VmfsSparse
    }

    internal enum ExtentAccess { NoAccess, ReadOnly, ReadWrite }

    internal enum ExtentType { Flat, Sparse, Zero, VMFS, VMFSSparse, VMFSRDM, VMFSRaw }

    /// <summary>
    /// One extent line of a descriptor: ACCESS SIZE TYPE "FILENAME" [OFFSET], size and offset in
    /// sectors.
    /// </summary>
    internal class ExtentDescriptor
    {
        public readonly ExtentAccess Access;
        public readonly long SizeInSectors;
        public readonly ExtentType Type;
        public readonly string FileName;
        /// <summary>
        /// Start offset in sectors inside the named file. Parse leaves it at 0 when nothing follows
        /// the quoted name.
        /// </summary>
        public readonly long Offset;

        public ExtentDescriptor(ExtentAccess access, long sizeInSectors, ExtentType type, string fileName, long offset)
        {
            Access = access;
            SizeInSectors = sizeInSectors;
            Type = type;
            FileName = fileName;
            Offset = offset;
        }

        /// <summary>
        /// Returns a copy of extent with the given offset.
        /// </summary>
        public ExtentDescriptor SetOffset(ExtentDescriptor extent, long offset)
        {
            return new ExtentDescriptor(extent.Access, extent.SizeInSectors, extent.Type, extent.FileName, offset);
        }

        public static ExtentDescriptor Parse(string line)
        {
            // The two quote positions split the line into three parts. For example, RW 4192256
            // SPARSE "disk-s001.vmdk" 0 gives a head of RW, 4192256 and SPARSE, the file name
            // between the quotes, and a tail of 0. A line without a quote makes Substring throw.
            int firstQuote = line.IndexOf('"');
            int lastQuote = line.LastIndexOf('"');
            string[] head = line.Substring(0, firstQuote).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string fileName = line.Substring(firstQuote + 1, lastQuote - firstQuote - 1);
            string tail = line.Substring(lastQuote + 1).Trim();

            // Any access token other than RW or RDONLY becomes NoAccess.
            ExtentAccess access = head[0] == "RW" ? ExtentAccess.ReadWrite : head[0] == "RDONLY" ? ExtentAccess.ReadOnly : ExtentAccess.NoAccess;
            ExtentType type;
            switch (head[2])
            {
                case "SPARSE": type = ExtentType.Sparse; break;
                case "ZERO": type = ExtentType.Zero; break;
                case "VMFS": type = ExtentType.VMFS; break;
                case "VMFSSPARSE": type = ExtentType.VMFSSparse; break;
                case "VMFSRDM": type = ExtentType.VMFSRDM; break;
                case "VMFSRAW": type = ExtentType.VMFSRaw; break;
                // FLAT and any unrecognized type token both map to Flat.
                default: type = ExtentType.Flat; break;
            }
            long offset = tail.Length > 0 ? long.Parse(tail) : 0;
            return new ExtentDescriptor(access, long.Parse(head[1]), type, fileName, offset);
        }
    }
}
