/*
 * Wraps one opened bus. The constructor opens it through Module1 and keeps the returned
 * m_wyBusHandle, which every later call passes first, then sets logging and port detection and
 * reads the port list. Each device call hands the device URL and out parameters to one Module1
 * function, and CheckError turns a nonzero code into a WyBusException. ListDevices points
 * m_scanResult at a fresh list only while ScanDevices runs, so RaiseOnDeviceFoundEvent collects
 * what that scan reports; across scans it keeps one device object per URL in m_deviceObjList.
 * Values the bus pushes come in through RaiseOnNewValueReceivedEvent, which moves itself onto
 * m_eventDispatcher's thread when one is set and then raises the angle or temperature event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace Calsaria.WyBus
{
    public partial class WyBus
    {
        // The devices of the scan in progress, which ListDevices returns.
        private List<WyBusDevice> m_scanResult;

        /// <summary>
        /// Opens the bus on the ini file (empty: wyBus.ini in the working directory). The callbacks
        /// of the bus get a weak handle of this instance, so the bus does not keep it alive.
        /// </summary>
        public unsafe WyBus(string iniFile, string logFilePath, int maxSizeKb, int backupCount, string instanceName,
            WyBusLogLevel logLevel, WyBusLogLevel fileLogLevel, PortDetectionType detectionType)
        {
            m_deviceObjList = new List<WyBusDevice>();
            m_availableInterfaces = new List<WyBusInterface>();
            m_availableDevices = new List<WyBusDevice>();
            // An empty array, so no device counts as selected until StartSampling stores its
            // devices.
            m_selectedDevices = new WyBusMeasuringDevice[0];
            // Group 1 is the port URL, as in rs485://com1; a device URL adds :address.subaddress.
            m_reUrlCheck = new Regex(@"^(\w+://\S+?)(?::(\d+)\.(\d+))?$");
            GCHandle instance = GCHandle.Alloc(this, GCHandleType.Weak);
            // Every later Module1 call of this class passes the handle returned here first, and
            // the logging and port detection below need it, so they come after the open.
            m_wyBusHandle = Module1.OpenBus(iniFile, logFilePath, instanceName, GCHandle.ToIntPtr(instance).ToPointer());
            SetLogLevel(logLevel, fileLogLevel);
            // This cast holds only because PortDetectionType keeps the numeric values of
            // wyBusLib.EPortDetectionType.
            Module1.SetPortDetection(m_wyBusHandle, (wyBusLib.EPortDetectionType)detectionType);
            // Fills m_availableInterfaces before the constructor returns, so the port list is
            // there before any device is reported.
            RefreshInterfaces();
        }

        /// <summary>
        /// Uses the default ini file, an empty log path and instance name, zero log size and backup
        /// count, Info for both log levels and detection of all ports.
        /// </summary>
        public WyBus()
            : this("", "", 0, 0, "", WyBusLogLevel.Info, WyBusLogLevel.Info, PortDetectionType.All)
        {
        }

        /// <summary>
        /// Reads the ini file again; an empty path reads the bus's own file.
        /// </summary>
        public void loadIniFile(string path)
        {
            // A failure has no device to name, so the exception carries null.
            CheckError(null, Module1.LoadIniFile(m_wyBusHandle, path));
        }

        private string GetVersion()
        {
            // Gives the version of the managed assembly that holds this class, in four-part dotted
            // form, not a version reported by the bus.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public List<WyBusInterface> RefreshInterfaces()
        {
            List<WyBusInterface> interfaces = new List<WyBusInterface>();
            ulong portId;
            string url, name, description;
            WyBusSerialPortType portType;
            // Asks for ports by index from 0 and stops at the first index for which GetPort
            // returns a nonzero code: with three ports, indexes 0 to 2 succeed and index 3 ends
            // the loop.
            for (int index = 0; Module1.GetPort(m_wyBusHandle, index, out portId, out url, out name, out description, out portType) == 0; index++)
            {
                interfaces.Add(new WyBusInterface(this, portId, url, name, description, portType));
            }
            // The new list replaces the old one, so WyBusInterface objects from an earlier refresh
            // are not reused.
            m_availableInterfaces = interfaces;
            // Keeps this instance reachable up to this point while the native calls run, because
            // the bus holds only a weak handle to it.
            GC.KeepAlive(this);
            return interfaces;
        }

        internal bool IsCalsariaInterface(string url)
        {
            WyBusInterface wyBusInterface = GetInterface(url);
            string typeName = wyBusInterface == null ? "" : wyBusInterface.PortType.ToString();
            // A URL with no known interface gives an empty type name and so false. The prefixes
            // take in Rs485USBCalsaria, Rs485USBCalsariaWhite and Rs485USBCalsariaDc, and the five
            // CalsariaConnect port types from Mini to Bt. Every other type, such as Rs485USB,
            // gives false.
            return typeName.StartsWith("Rs485USBCalsaria") || typeName.StartsWith("CalsariaConnect");
        }

        /// <summary>
        /// Scans the ranges (none: every port, address and protocol) and returns the devices this
        /// scan found; the bus reports each of them through RaiseOnDeviceFoundEvent.
        /// </summary>
        public List<WyBusDevice> ListDevices(params ScanRange[] scanRanges)
        {
            // Only devices reported while ScanDevices runs land in this list. A device already
            // known from an earlier scan is added too, because RaiseOnDeviceFoundEvent adds every
            // report.
            List<WyBusDevice> found = new List<WyBusDevice>();
            m_scanResult = found;
            wyBusLib.EError error = Module1.ScanDevices(m_wyBusHandle, scanRanges);
            // This is cleared before the error check, so a failed scan throws without leaving
            // later reports going into a list nobody reads.
            m_scanResult = null;
            CheckError(null, error);
            return found;
        }

        /// <summary>
        /// Code completion hides this member unless advanced members are shown. The pattern goes to
        /// the bus unchanged.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public List<CWyBusLicense> GetLicense(string pattern)
        {
            List<CWyBusLicense> licenses;
            CheckError(null, Module1.GetLicenses(m_wyBusHandle, pattern, out licenses));
            return licenses;
        }

        #region Device calls
        /// <summary>
        /// Every device call below has this shape: the bus handle and the device's URL go to one
        /// Module1 function, the out values come back, and a nonzero code throws a WyBusException
        /// that names the device.
        /// </summary>
        internal WyBusValue ReadAngle(WyBusMeasuringDevice device)
        {
            uint seqNr;
            double value;
            DateTime timeStamp;
            WyBusValueStatus status;
            // The sequence number, time stamp and status come from the bus together with the value
            // and are kept together in the WyBusValue.
            CheckError(device, Module1.ReadAngle(m_wyBusHandle, device.URL, out seqNr, out value, out timeStamp, out status));
            return new WyBusValue(seqNr, value, timeStamp, status);
        }

        internal double ReadRawAngle(WyBusMeasuringDevice device)
        {
            double value;
            CheckError(device, Module1.ReadRawAngle(m_wyBusHandle, device.URL, out value));
            return value;
        }

        internal double ReadTemperature(WyBusMeasuringDevice device)
        {
            double value;
            CheckError(device, Module1.ReadTemperature(m_wyBusHandle, device.URL, out value));
            return value;
        }

        /// <summary>
        /// Returns at once; the temperature arrives through OnTemperatureReceived.
        /// </summary>
        internal void ReadTemperatureAsync(WyBusMeasuringDevice device)
        {
            CheckError(device, Module1.ReadTemperatureAsync(m_wyBusHandle, device.URL));
        }

        internal uint ReadTemperatureCount(WyBusMeasuringDevice device)
        {
            uint count;
            CheckError(device, Module1.ReadTemperatureCount(m_wyBusHandle, device.URL, out count));
            return count;
        }

        internal double ReadTemperatureCoefficient(WyBusMeasuringDevice device)
        {
            double coefficient;
            CheckError(device, Module1.ReadTemperatureCoefficient(m_wyBusHandle, device.URL, out coefficient));
            return coefficient;
        }

        internal void WriteTemperatureCoefficient(WyBusMeasuringDevice device, double coefficient)
        {
            CheckError(device, Module1.WriteTemperatureCoefficient(m_wyBusHandle, device.URL, coefficient));
        }

        internal double ReadRelativeZeroOffset(WyBusMeasuringDevice device)
        {
            double offset;
            // Relative and absolute offsets share one Module1 call and differ only in the
            // OffsetMode passed. Which mode the device uses is read and set separately, through
            // ReadOffsetMode and WriteOffsetMode.
            CheckError(device, Module1.ReadZeroOffset(m_wyBusHandle, device.URL, OffsetMode.Relative, out offset));
            return offset;
        }

        internal void WriteRelativeZeroOffset(WyBusMeasuringDevice device, double offset)
        {
            CheckError(device, Module1.WriteZeroOffset(m_wyBusHandle, device.URL, OffsetMode.Relative, offset));
        }

        internal double ReadAbsoluteZeroOffset(WyBusMeasuringDevice device)
        {
            double offset;
            CheckError(device, Module1.ReadZeroOffset(m_wyBusHandle, device.URL, OffsetMode.Absolute, out offset));
            return offset;
        }

        internal void WriteAbsoluteZeroOffset(WyBusMeasuringDevice device, double offset)
        {
            CheckError(device, Module1.WriteZeroOffset(m_wyBusHandle, device.URL, OffsetMode.Absolute, offset));
        }

        internal OffsetMode ReadOffsetMode(WyBusMeasuringDevice device)
        {
            OffsetMode offsetMode;
            CheckError(device, Module1.ReadOffsetMode(m_wyBusHandle, device.URL, out offsetMode));
            return offsetMode;
        }

        internal void WriteOffsetMode(WyBusMeasuringDevice device, OffsetMode offsetMode)
        {
            CheckError(device, Module1.WriteOffsetMode(m_wyBusHandle, device.URL, offsetMode));
        }

        internal byte[] ReadEepromData(WyBusMeasuringDevice device, ushort address, ushort size)
        {
            byte[] data;
            // The start address and the byte count are 16-bit, so one call asks for at most 65535
            // bytes. The array comes back from Module1.
            CheckError(device, Module1.ReadEepromData(m_wyBusHandle, device.URL, address, size, out data));
            return data;
        }

        internal void WriteEepromData(WyBusMeasuringDevice device, ushort address, byte[] data)
        {
            CheckError(device, Module1.WriteEepromData(m_wyBusHandle, device.URL, address, data));
        }

        internal void WriteGateTime(WyBusMeasuringDevice device, int gateTime)
        {
            CheckError(device, Module1.WriteGateTime(m_wyBusHandle, device.URL, gateTime));
        }

        internal void Restart(WyBusMeasuringDevice device, bool bootloader)
        {
            CheckError(device, Module1.Restart(m_wyBusHandle, device.URL, bootloader));
        }

        internal void TestSetDataFile(WyBusMeasuringDevice device, string fileName)
        {
            CheckError(device, Module1.SetDataFile(m_wyBusHandle, device.URL, fileName));
        }

        internal void SetMeasuringMode(WyBusMeasuringDevice device, WyBusDeviceMeasuringMode mode, WyBusDevice[] devices)
        {
            // The other devices are passed as their URLs, in the order given. A null array makes
            // Array.ConvertAll throw ArgumentNullException before the bus is called.
            string[] urls = Array.ConvertAll(devices, other => other.URL);
            CheckError(device, Module1.SetMeasuringMode(m_wyBusHandle, device.URL, mode, urls));
        }

        internal bool GetSwitchBoxPowerState(WyBusDeviceMultiTC device)
        {
            bool onOff;
            CheckError(device, Module1.GetSwitchBoxPowerState(m_wyBusHandle, device.URL, out onOff));
            return onOff;
        }

        internal void SetSwitchBoxPowerState(WyBusDeviceMultiTC device, bool onOff)
        {
            CheckError(device, Module1.SetSwitchBoxPowerState(m_wyBusHandle, device.URL, onOff));
        }

        internal void enableFeatureOnPort(WyBusDeviceCalsariaConnect device, wyBusLib.EPortFeature feature, bool enable)
        {
            CheckError(device, Module1.EnablePortFeature(m_wyBusHandle, device.URL, feature, enable));
        }

        /// <summary>
        /// The bus reports the new connection state through OnDeviceStatus.
        /// </summary>
        internal void connectDevice(string url)
        {
            // The device object for the URL is looked up only to name it in a possible
            // WyBusException.
            CheckError(GetDevice(url), Module1.ConnectDevice(m_wyBusHandle, url, true));
        }

        internal void disconnectDevice(string url)
        {
            CheckError(GetDevice(url), Module1.ConnectDevice(m_wyBusHandle, url, false));
        }

        internal bool checkDeviceAcceptFirmware(WyBusDevice device, CWyBusFirmware firmware)
        {
            bool accepted;
            // Only the firmware's device type and hardware revision are checked, not its version.
            CheckError(device, Module1.CheckFirmware(m_wyBusHandle, device.URL, firmware.DeviceType, firmware.hwRevision, out accepted));
            return accepted;
        }

        /// <summary>
        /// Reports its progress through OnProgressUpdate; a firmware the device does not accept
        /// fails with a WyBusException.
        /// </summary>
        internal void firmwareUpdate(WyBusDevice device, CWyBusFirmware firmware)
        {
            // Unlike checkDeviceAcceptFirmware, this call also passes the version number the
            // device is to run.
            CheckError(device, Module1.UpdateFirmware(m_wyBusHandle, device.URL, firmware.DeviceType, firmware.hwRevision, firmware.Version.Number));
        }
        #endregion

        #region Sampling
        /// <summary>
        /// The sampling time and the buffer length are boxed TimeSpans. A new start replaces the
        /// running one.
        /// </summary>
        public void StartSampling(wyBusLib.EReadOption readOption, ValueType samplingTime, ValueType temporalBufferLength, params WyBusMeasuringDevice[] devices)
        {
            // Unboxing throws InvalidCastException unless the value is a TimeSpan. Fractions of a
            // millisecond are cut off, so 1.9 ms becomes 1.
            long samplingTimeMs = (long)((TimeSpan)samplingTime).TotalMilliseconds;
            long bufferLengthMs = (long)((TimeSpan)temporalBufferLength).TotalMilliseconds;
            // A null devices array throws here, before the bus is touched.
            string[] urls = Array.ConvertAll(devices, device => device.URL);
            CheckError(null, Module1.StartSampling(m_wyBusHandle, readOption, samplingTimeMs, bufferLengthMs, urls));
            // These are stored only after the bus accepts the start, so a failing start leaves the
            // previous selection and sampling time in place.
            m_selectedDevices = devices;
            m_samplingTimeMs = samplingTimeMs;
            // Keeps this instance reachable until the native start is done.
            GC.KeepAlive(this);
        }

        internal List<WyBusValue> GetSampledAngles(WyBusMeasuringDevice device, ValueType from, ValueType to)
        {
            return GetSampledValues(device, wyBusLib.EReadOption.Angle, from, to);
        }

        internal List<WyBusValue> GetSampledTemperature(WyBusMeasuringDevice device, ValueType from, ValueType to)
        {
            return GetSampledValues(device, wyBusLib.EReadOption.Temperature, from, to);
        }

        private List<WyBusValue> GetSampledValues(WyBusMeasuringDevice device, wyBusLib.EReadOption valueType, ValueType from, ValueType to)
        {
            List<WyBusValue> values;
            // Both from and to must be boxed DateTime values, or the cast throws
            // InvalidCastException.
            CheckError(device, Module1.GetSampledValues(m_wyBusHandle, device.URL, valueType, (DateTime)from, (DateTime)to, out values));
            return values;
        }

        /// <summary>
        /// The newest buffered angle alone, or an empty list before the first sample.
        /// </summary>
        internal List<WyBusValue> GetSampledAnglesNewest(WyBusMeasuringDevice device)
        {
            // Asks for the whole buffer, from DateTime.MinValue to DateTime.MaxValue.
            List<WyBusValue> angles = GetSampledAngles(device, DateTime.MinValue, DateTime.MaxValue);
            if (angles.Count > 1)
            {
                // Keeps only the last element. With 5 values, RemoveRange(0, 4) leaves the one at
                // index 4; with 0 or 1 values nothing is removed.
                angles.RemoveRange(0, angles.Count - 1);
            }
            return angles;
        }

        internal List<WyBusRawCalibRecord> GetRawCalibRecord(WyBusMeasuringDevice device, ValueType from, ValueType to)
        {
            List<WyBusRawCalibRecord> records;
            CheckError(device, Module1.GetRawCalibRecords(m_wyBusHandle, device.URL, (DateTime)from, (DateTime)to, out records));
            return records;
        }
        #endregion

        #region Event raising
        /// <summary>
        /// Makes the device object for a device the bus found, or reuses the one made before.
        /// </summary>
        internal unsafe void RaiseOnDeviceFoundEvent(wyBusLib.TDeviceInfo* pDeviceInfo)
        {
            // The URL is read from the device info as a zero-terminated char array.
            string url = new string(pDeviceInfo->url);
            // The lookup uses the exact, case-sensitive URL, so m_deviceObjList keeps one object
            // per URL across scans.
            WyBusDevice device = m_deviceObjList.Find(known => known.URL == url);
            if (device == null)
            {
                device = new WyBusDeviceFactory().CreateDevice(this, pDeviceInfo);
                m_deviceObjList.Add(device);
            }
            else
            {
                // The existing object is refreshed in place, so references that callers hold stay
                // valid and show the new info.
                device.ReadDeviceInfo(pDeviceInfo);
            }
            // New means not yet in m_availableDevices. The found event fires once per device,
            // while the always event fires on every report and carries this flag.
            bool newDevice = !m_availableDevices.Contains(device);
            if (newDevice)
            {
                m_availableDevices.Add(device);
                RaiseOnDeviceFoundEventCLR(device);
            }
            RaiseOnDeviceFoundAlwaysEventCLR(device, newDevice);
            // This is set only while ListDevices waits on ScanDevices; outside a scan the report
            // is not collected.
            m_scanResult?.Add(device);
        }

        internal void RaiseOnNewValueReceivedEvent(string deviceName, wyBusLib.EReadOption valueType, uint seqNr, double value, ValueType timeStamp, WyBusValueStatus status)
        {
            Dispatcher eventDispatcher = m_eventDispatcher;
            // If a dispatcher is set and the caller is on another thread, the same six arguments
            // are posted back to this method through BeginInvoke. That call runs on the dispatcher
            // thread, passes CheckAccess and raises the event. With no dispatcher, the events run
            // on the calling thread.
            if (eventDispatcher != null && !eventDispatcher.CheckAccess())
            {
                m_eventDispatcher.BeginInvoke(new _NewValueReceived(RaiseOnNewValueReceivedEvent), new object[6]
                {
                    deviceName,
                    valueType,
                    seqNr,
                    value,
                    timeStamp,
                    status
                });
            }
            else
            {
                // A name with no device, or a device that is not a measuring device, drops the
                // value without raising an event.
                WyBusMeasuringDevice device = GetDevice(deviceName) as WyBusMeasuringDevice;
                if (device != null)
                {
                    WyBusValue wyBusValue = new WyBusValue(seqNr, value, timeStamp, status);
                    // Only Angle and Temperature raise events; any other read option is ignored.
                    if (valueType == wyBusLib.EReadOption.Angle)
                    {
                        raise_OnAngleReceived(this, device, wyBusValue);
                    }
                    else if (valueType == wyBusLib.EReadOption.Temperature)
                    {
                        raise_OnTemperatureReceived(this, device, wyBusValue);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Any nonzero error code is thrown as a WyBusException for the device, which may be null.
        /// </summary>
        private static void CheckError(WyBusDevice device, wyBusLib.EError error)
        {
            if (error != 0)
            {
                throw new WyBusException(device, error);
            }
        }
    }
}
