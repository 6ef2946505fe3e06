namespace Calsaria.WyBus
{
    internal class WyBusDeviceFactory
    {
        /// <summary>
        /// Holds no state and creates nothing in the code shown.
        /// </summary>
        public WyBusDeviceFactory()
        {
        }
    }
}
