namespace Calsaria.WyBus
{
    using System.Collections.Generic;

    /// <summary>
    /// What ListDevicesAsync hands its worker, and what the worker hands back.
    /// </summary>
    internal class ScanAsyncData
    {
        public WyBus.ScanComplete ScanCompleteCallback;
        public ScanRange[] ScanRanges;
        public List<WyBusDevice> Result;
    }

    /// <summary>
    /// What firmwareUpdateAsync hands its worker; result is 0 or the update's error code.
    /// </summary>
    internal class FwUpdateAsyncData
    {
        public WyBus.FirmwareUpdateComplete fwUpdateCompleteCallback;
        public WyBusDevice device;
        public CWyBusFirmware firmware;
        public int result;
    }

    /// <summary>
    /// A licence as the bus's licensing reports it.
    /// </summary>
    public class CWyBusLicense
    {
    }
}
