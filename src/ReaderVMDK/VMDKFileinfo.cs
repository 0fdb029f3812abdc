/*
 * Groups a DiskCreateType with three lists: header entries, disk-database entries and extent
 * descriptors.
 */
using System;
using System.Collections.Generic;
using ReaderVMDK.CoreVMDK;
namespace ReaderVMDK
{
    class VMDKFileinfo
    {
        public DiskCreateType Type;
        public List<DescriptorFileEntry> diskDataBase;
        public List<ExtentDescriptor> Extents;
        public List<DescriptorFileEntry> header;

        /// <summary>
        /// Each list starts empty rather than null, so callers can add to it at once.
        /// </summary>
        public VMDKFileinfo()
        {
            diskDataBase = new List<DescriptorFileEntry>();
            Extents = new List<ExtentDescriptor>();
            header = new List<DescriptorFileEntry>();
        }
    }
}
