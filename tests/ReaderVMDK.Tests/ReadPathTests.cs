/*
 * Checks that GetDataBufferFromNonResidentData reads a file's data runs in order from a raw image
 * file and ends correctly. The image is 3 MiB of seeded random bytes in a temp file, and the
 * file's two runs point at known places in it. Each call returns one chunk until the method
 * reports false. The test then checks the chunk sizes, their bytes against the image, and that the
 * counter passed by reference is back to 0 at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrinoVex.IO;
using PrinoVex.VMDKStorage;
using TORTEZA.FileSystemItems;
using Xunit;

namespace ReaderVMDK.Tests
{
    public class ReadPathTests
    {
        [Fact]
        public void NonResidentDataComesInChunksAcrossRunsCutAtActualSizeThenEnds()
        {
            byte[] image = new byte[3 << 20];
            new Random(5).NextBytes(image);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            try
            {
                // Runs in file order, not disk order; the second is cut at ActualSize.
                SysFile file = new SysFile { ActualSize = (3 << 19) + 600 };
                file.VMReaderStream = new List<DataRunAttribute>
                {
                    new DataRunAttribute { VCNOffset = 4096, ClusterLength = 3 << 19 },
                    new DataRunAttribute { VCNOffset = 100, ClusterLength = 1000 },
                };
                List<byte[]> chunks = new List<byte[]>();
                long counter = 0;
                using (SysReader reader = new SysReader(path))
                {
                    while (SysFileIOMonitor.Instance().GetDataBufferFromNonResidentData(reader, file, out byte[] buffer, ref counter))
                        chunks.Add(buffer);
                }

                // Chunks are at most 1 MiB and never cross a run: 1048576 then 524288 finish the
                // first run, then 600 comes from the second.
                Assert.Equal(new[] { 1 << 20, 1 << 19, 600 }, chunks.Select(c => c.Length));
                Assert.Equal(image.Skip(4096).Take(3 << 19).Concat(image.Skip(100).Take(600)), chunks.SelectMany(c => c));
                // The counter is back to 0 once reading ends.
                Assert.Equal(0, counter);
            }
            finally
            {
                // The temp file is deleted even when an assertion fails.
                File.Delete(path);
            }
        }
    }
}
