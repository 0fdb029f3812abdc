namespace ReaderVMDK.CoreVMDK {
    /// <summary>
    /// One "key = value" line of a VMDK descriptor.
    /// </summary>
    internal class DescriptorFileEntry
    {
        public string Key;
        public string Value;

        public DescriptorFileEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Splits at the first '=', trims both sides and removes quotes from the value. A line
        /// without '=' (a comment such as "# Disk DescriptorFile") becomes a key with an empty
        /// value.
        /// </summary>
        public static DescriptorFileEntry Parse(string line)
        {
            int index = line.IndexOf('=');
            if (index < 0)
                return new DescriptorFileEntry(line.Trim(), string.Empty);
            return new DescriptorFileEntry(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim().Replace("\"", string.Empty));
        }
    }
}
