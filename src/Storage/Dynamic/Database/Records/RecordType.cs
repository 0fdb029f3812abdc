namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// Kind of a database record: the low four bits of the VBLK's record type byte (the high four
    /// bits are the record's revision, e.g. 0x51 is a volume record of revision 5).
    /// </summary>
    internal enum RecordType
    {
        Volume = 1,
        Component = 2,
        Extent = 3,
        Disk = 4,
        DiskGroup = 5
    }
}
