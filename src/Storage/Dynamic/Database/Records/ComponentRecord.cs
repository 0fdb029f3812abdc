using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Storage.Dynamic.Database.Records
{
    /// <summary>
    /// A component record (type 0x32). After the name: state string ("ACTIVE"), the layout byte,
    /// 4 zero bytes, the number of extents, 16 bytes (log commit id and zeros), and the id of the
    /// volume it belongs to.
    /// </summary>
    internal class ComponentRecord : DatabasesRecord
    {
        public ExtentLayoutName ExtentLayout;
        public ulong NumberOfExtents;
        public ulong VolumeId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void ReadFields(byte[] record, int offset, byte flags)
        {
            ReadString(record, ref offset);
            ExtentLayout = (ExtentLayoutName)record[offset];
            offset += 5;
            NumberOfExtents = ReadNumber(record, ref offset);
            offset += 16;
            VolumeId = ReadNumber(record, ref offset);
        }

        /// <summary>
        /// The extents of the component with this id, in the order of the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ExtentRecord> FindExtentsByComponentID(ulong componentId, List<ExtentRecord> extentRecords)
        {
            return extentRecords.Where(extent => extent.ComponentId == componentId).ToList();
        }
    }
}
