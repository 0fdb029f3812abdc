// Stand-in for the physical-disk reader (a device, not available here): reads a file like
// SysReader and carries the device number the dynamic-volume code compares extents with.
namespace PrinoVex.IO
{
    public class StorageDeviceNumber
    {
        public int DeviceNumber;
    }

    public class SysStorageReader : SysReader
    {
        public StorageDeviceNumber storageDeviceNumber = new StorageDeviceNumber();

        public SysStorageReader(string filePath) : base(filePath)
        {
        }
    }
}
