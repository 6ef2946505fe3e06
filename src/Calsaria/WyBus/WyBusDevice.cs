/*
 * Fills a device's fields from the TDeviceInfo struct the bus hands over. This happens when the
 * object is made and again, through ReadDeviceInfo, each time the bus reports the device, so every
 * field holds the latest report. The constructor stores the bus first because ReadDeviceInfo looks
 * up the interface through it.
 */
namespace Calsaria.WyBus
{
    using System;
    using System.Collections.Generic;

    public abstract partial class WyBusDevice
    {
        internal unsafe WyBusDevice(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo)
        {
            this._wyBus = wyBus;
            this.ReadDeviceInfo(pDeviceInfo);
        }

        /// <summary>
        /// Reads every field from the bus's device info, again for a device found again; the
        /// channel type follows from the type name and the interface from the URL.
        /// </summary>
        internal unsafe void ReadDeviceInfo(wyBusLib.TDeviceInfo* pDeviceInfo)
        {
            // Each char array is read up to its terminating zero.
            this._url = new string(pDeviceInfo->url);
            this._name = new string(pDeviceInfo->name);
            this._serialNumber = new string(pDeviceInfo->serialNumber);
            this._deviceTypeName = new string(pDeviceInfo->typeName);
            this._hardwareRevision = new string(pDeviceInfo->hardwareRevision);
            this._subDevicePostfix = new string(pDeviceInfo->subDevicePostfix);
            this._channelType = getDeviceTypeFromTypeName(this._deviceTypeName);
            this._deviceId = pDeviceInfo->deviceId;
            this._address = pDeviceInfo->address;
            this._subAddress = pDeviceInfo->subAddress;
            this._firmware = new CWyBusVersion(pDeviceInfo->firmware);
            this._calibrationStatus = pDeviceInfo->calibrationStatus;
            this._deviceStatus = pDeviceInfo->deviceStatus;
            this._isProxyDevice = pDeviceInfo->isProxyDevice;
            this._minGateTime = pDeviceInfo->minGateTime;
            this._maxGateTime = pDeviceInfo->maxGateTime;
            this._baseLength = pDeviceInfo->baseLength;
            // A new list is built each time, so a feature the device no longer reports is dropped.
            this._deviceFeatures = new List<WyBusDeviceFeature>();
            foreach (WyBusDeviceFeature feature in Enum.GetValues(typeof(WyBusDeviceFeature)))
            {
                // Bit n of the mask stands for the feature whose value is n. For example, a mask
                // of 5 sets bits 0 and 2 and gives Inclination and FirmwareUpdate.
                if ((pDeviceInfo->features & (1u << (int)feature)) != 0)
                {
                    this._deviceFeatures.Add(feature);
                }
            }
            this._interface = this._wyBus.GetInterface(this._url);
            this.SetParentDevice(new string(pDeviceInfo->parentSerialNumber));
        }
    }
}
