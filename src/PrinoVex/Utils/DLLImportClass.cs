using System.Runtime.InteropServices;

namespace PrinoVex.Utils
{
    /// <summary>
    /// Windows API functions called by the plug-in.
    /// </summary>
    internal static class DLLImportClass
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetVolumePathNamesForVolumeNameW(string lpszVolumeName, string lpszVolumePathNames, uint cchBufferLength, ref uint lpcchReturnLength);
    }
}
