using System;
using TORTEZA.FileSystemItems;

namespace PrinoVex.Storage.IO
{
    // Placeholder: the carving issue writes this class for real.
    internal class CSVWriter
    {
        public CSVWriter(string filePath) { throw new NotImplementedException(); }
        public void AddRow(SysFile file) { throw new NotImplementedException(); }
        public void AddRow(SysFolder folder) { throw new NotImplementedException(); }
    }
}
