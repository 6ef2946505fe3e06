/*
 * Pairs a numeric index with a device name in a plain holder with public, mutable fields.
 */
namespace Calsaria.WyBus
{
    public class CDeviceEntry
    {
        public int index;
        public string deviceName;
        public CDeviceEntry(int index, string deviceName)
        {
            this.index = index;
            this.deviceName = deviceName;
        }
    }


}
