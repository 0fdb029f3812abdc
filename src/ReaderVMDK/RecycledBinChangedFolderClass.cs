namespace ReaderVMDK
{
    /// <summary>
    /// A recycle-bin folder renamed to its original name: the old and new name and path, so the
    /// paths of its children can be rewritten.
    /// </summary>
    internal class RecycledBinChangedFolderClass
    {
        public long FolderNodeNumber;
        public string OlderSysFolderName;
        public string OlderSysFolderPath;
        public string ChangedSysFolderName;
        public string ChangedSysFolderPath;
    }
}
