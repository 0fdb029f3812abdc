using System;
using System.Configuration;
using System.IO;

namespace PrinoVex.Storage
{
    /// <summary>
    /// Settings read from the host's configuration file (App.config) by InitializeSettings.
    /// </summary>
    internal static class ConfigurationSettings
    {
        public static bool IsFAT16Supported;
        public static bool IsRecycledBinFileNameShown;
        public static bool IsDataBaseMode;
        public static bool IsErrorReportsGenerated;
        public static bool IsCSVReportGeneratedForDataCaving;
        public static long MaxSizeForCarving;
        /// <summary>
        /// Folder of the scan databases, relative paths taken from the host's base directory.
        /// </summary>
        public static string DataBaseFolderPath;

        public static void InitializeSettings()
        {
            IsFAT16Supported = bool.Parse(ConfigurationManager.AppSettings["IsFAT16Supported"]);
            IsRecycledBinFileNameShown = bool.Parse(ConfigurationManager.AppSettings["IsRecycledBinFileNameShown"]);
            IsDataBaseMode = bool.Parse(ConfigurationManager.AppSettings["IsDataBaseMode"]);
            IsErrorReportsGenerated = bool.Parse(ConfigurationManager.AppSettings["IsErrorReportsGenerated"]);
            IsCSVReportGeneratedForDataCaving = bool.Parse(ConfigurationManager.AppSettings["IsCSVReportGeneratedForDataCaving"]);
            MaxSizeForCarving = long.Parse(ConfigurationManager.AppSettings["MaxSizeForCarving"]);
            DataBaseFolderPath = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["DataBaseFolderPath"]);
        }

        /// <summary>
        /// Date and time for report file names, without characters a file name cannot hold.
        /// </summary>
        public static string GetDateTimeForReports()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        }
    }
}
