/*
 * A measuring device created from native device info on MeasuringChannelX, whose Connect and
 * Disconnect do nothing and which never reports itself as an inclination device.
 */
namespace Calsaria.WyBus
{
    public class WyBusDeviceCalsariaConnect : WyBusMeasuringDevice
    {
        unsafe internal WyBusDeviceCalsariaConnect(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelX)
        {
        }

        public void enableFeatureOnPort(wyBusLib.EPortFeature feature, bool enable)
        {
            // Hands the request to the owning bus object, passing this device as the target.
            this._wyBus.enableFeatureOnPort(this, feature, enable);
        }

        public override void Connect()
        {
        }

        public override void Disconnect()
        {
        }

        public override bool IsInclinationDevice => false;
    }
}
