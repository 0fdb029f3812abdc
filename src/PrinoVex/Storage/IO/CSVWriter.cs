using System;
using System.IO;
using System.Runtime.CompilerServices;
using log4net;
using TORTEZA.FileSystemItems;

namespace PrinoVex.Storage.IO
{
    /// <summary>
    /// Scan report as a CSV file: a header line, then one line per folder or file added.
    /// </summary>
    internal class CSVWriter
    {
        private static readonly ILog LoggerInstance = LogManager.GetLogger(typeof(CSVWriter));
        private readonly string _filePath;

        /// <summary>
        /// Creates the report file (and its folder), replacing one of the same name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CSVWriter(string filePath)
        {
            _filePath = filePath;
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            Directory.CreateDirectory(folder);
            File.WriteAllText(_filePath, "Type,Name,Path,Size,Deleted,Created,Modified" + Environment.NewLine);
        }

        /// <summary>
        /// Adds a line for a file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddRow(SysFile file)
        {
            WriteLine("File", file.Name, file.FolderPath, file.ActualSize.ToString(), file.Deleted, file.Created, file.Modified);
        }

        /// <summary>
        /// Adds a line for a folder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddRow(SysFolder folder)
        {
            WriteLine("Folder", folder.Name, folder.FolderPath, string.Empty, folder.Deleted, folder.Created, folder.Modified);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteLine(string type, string name, string path, string size, bool deleted, DateTime created, DateTime modified)
        {
            try
            {
                string[] fields = { type, name, path, size, deleted.ToString(), created.ToString("s"), modified.ToString("s") };
                File.AppendAllText(_filePath, string.Join(",", Array.ConvertAll(fields, Quote)) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                LoggerInstance.Error(ex);
            }
        }

        /// <summary>
        /// RFC 4180 quoting: a field holding a comma, a quote or a line break goes in quotes, its
        /// quotes doubled.
        /// </summary>
        private static string Quote(string field)
        {
            field = field ?? string.Empty;
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
