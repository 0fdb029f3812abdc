namespace Storage.Dynamic.Blocks
{
    /// <summary>
    /// The TOCBLOCK of the private region: where its "config" bitmap, the database that starts
    /// with the VMDB, lies, in sectors from the private region's start.
    /// </summary>
    internal class TocBlock
    {
        public ulong ConfigStartLBA;
    }
}
