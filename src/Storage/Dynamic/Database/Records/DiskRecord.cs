using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// A disk record (type 0x34 or 0x44); the extents name their disk by its id.
    /// </summary>
    internal class DiskRecord : DatabasesRecord
    {
        /// <summary>
        /// The disk with this id; null when the list holds none.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DiskRecord FindDiskByDiskID(ulong diskId, List<DiskRecord> diskRecords)
        {
            return diskRecords.FirstOrDefault(disk => disk.Id == diskId);
        }
    }
}
