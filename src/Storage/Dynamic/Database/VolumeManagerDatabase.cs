using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Storage.Dynamic.Database.Records;

namespace Storage.Dynamic.Database
{
    /// <summary>
    /// Lookups over the records of the volume manager database.
    /// </summary>
    internal class VolumeManagerDatabase
    {
        /// <summary>
        /// The components of the volume with this id, in the order of the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ComponentRecord> FindComponentsByVolumeID(ulong volumeId, List<ComponentRecord> componentRecords)
        {
            return componentRecords.Where(component => component.VolumeId == volumeId).ToList();
        }
    }
}
