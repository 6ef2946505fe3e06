/*
 * Chooses the device class for a device the bus reports when WyBus.RaiseOnDeviceFoundEvent holds
 * no object for its URL. The type name picks a dedicated class; any other name gives a
 * WyBusMeasuringDevice whose channel follows from the sub-address.
 */
namespace Calsaria.WyBus
{
    internal class WyBusDeviceFactory
    {
        /// <summary>
        /// Holds no state.
        /// </summary>
        public WyBusDeviceFactory()
        {
        }

        /// <summary>
        /// Picks the device class by type name; every other type is a plain measuring device on
        /// channel x, y or z for sub-address 1, 2 or 3.
        /// </summary>
        internal unsafe WyBusDevice CreateDevice(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo)
        {
            // The match is exact and case-sensitive, so "bluelevel", or a name with trailing
            // spaces, falls through to the plain measuring device.
            switch (new string(pDeviceInfo->typeName))
            {
                case "BlueLEVEL":
                    return new WyBusDeviceBlueLEVEL(wyBus, pDeviceInfo);
                case "Zeromatic21":
                case "Zeromatic22":
                    return new WyBusDeviceZeromatic(wyBus, pDeviceInfo);
                case "BlueMeter":
                    return new WyBusDeviceBlueMeter(wyBus, pDeviceInfo);
                case "BlueMeterSigma":
                    return new WyBusDeviceBlueMeterSigma(wyBus, pDeviceInfo);
                case "MultiTC":
                    return new WyBusDeviceMultiTC(wyBus, pDeviceInfo);
                case "BlueTC":
                    return new WyBusDeviceBlueTC(wyBus, pDeviceInfo);
                // The cable name gives WyBusDeviceCalsariaConnect, while the shorter name below
                // gives WyBusDeviceCalsariaConnectMini.
                case "calsariaCONNECT cable":
                    return new WyBusDeviceCalsariaConnect(wyBus, pDeviceInfo);
                case "calsariaCONNECT":
                    return new WyBusDeviceCalsariaConnectMini(wyBus, pDeviceInfo);
                case "LevelMETER2000":
                    return new WyBusDeviceLevelmeter2000(wyBus, pDeviceInfo);
            }
            switch (pDeviceInfo->subAddress)
            {
                case 2:
                    return new WyBusMeasuringDevice(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelY);
                case 3:
                    return new WyBusMeasuringDevice(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelZ);
                // Sub-address 0, 1, or anything above 3 gets channel X. For example, sub-address 3
                // gives Z and 7 gives X.
                default:
                    return new WyBusMeasuringDevice(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelX);
            }
        }
    }
}
