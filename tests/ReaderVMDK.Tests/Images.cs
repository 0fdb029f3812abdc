/*
 * Builds the test disk images once per test run and gives the path of each image's folder. It
 * walks up from the test binaries until it finds tests/make-images.sh, runs that script under bash
 * with an images folder beside the binaries, and throws with the script's stderr if the script
 * exits non-zero. The images collection shares one instance across its test classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ReaderVMDK.Tests
{
    /// <summary>
    /// Makes the disk images once per run with tests/make-images.sh (real tools: qemu-img,
    /// sfdisk, mkntfs, mkfs.fat ...) and gives their folders.
    /// </summary>
    public class Images
    {
        public string Root { get; }

        public Images()
        {
            string dir = AppContext.BaseDirectory;
            // Path.GetDirectoryName gives null at the filesystem root, so the walk ends there if
            // the script is never found.
            while (!File.Exists(Path.Combine(dir, "tests", "make-images.sh")))
                dir = Path.GetDirectoryName(dir);
            Root = Path.Combine(AppContext.BaseDirectory, "images");
            ProcessStartInfo start = new ProcessStartInfo("bash", new[] { Path.Combine(dir, "tests", "make-images.sh"), Root });
            start.RedirectStandardError = true;
            using (Process process = Process.Start(start))
            {
                // All of stderr is read before WaitForExit, so a full pipe cannot stall the script
                // while the wait blocks.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("make-images.sh failed: " + errors);
            }
        }

        public string Folder(string name) => Path.Combine(Root, name);
    }

    [CollectionDefinition("images")]
    public class ImagesCollection : ICollectionFixture<Images>
    {
    }
}
