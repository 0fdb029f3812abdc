namespace Storage.Dynamic.Blocks
{
    /// <summary>
    /// The PRIVHEAD of a dynamic disk: where its public region (the volumes' data) and its
    /// private region (the LDM database) start, as sector numbers of the disk.
    /// </summary>
    internal class PrivateHeader
    {
        public ulong PublicRegionStartLBA;
        public ulong PrivateRegionStartLBA;
    }
}
