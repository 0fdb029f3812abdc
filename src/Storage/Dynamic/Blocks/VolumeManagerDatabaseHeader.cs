namespace Storage.Dynamic.Blocks
{
    /// <summary>
    /// The VMDB header that opens the database: the VBLKs, VblkSize bytes each, start VblkOffset
    /// bytes and end LastVblkSequence * VblkSize bytes after the VMDB's start (the slots are
    /// numbered from the VMDB's start, its own slots included).
    /// </summary>
    internal class VolumeManagerDatabaseHeader
    {
        public uint LastVblkSequence;
        public uint VblkSize;
        public uint VblkOffset;
    }
}
