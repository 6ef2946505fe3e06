// Stand-in for the flat functions of the native driver library wyBusLib, which cannot be had here.
// Each takes the bus handle first and works on the simulated bus of SimulatedBus.cs; a call on a
// handle that is not open does nothing or returns EInvalidHandle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Calsaria.WyBus;
using wyBusLib;

internal static partial class Module1
{
    internal static unsafe ulong OpenBus(string iniFile, string logFilePath, string instanceName, void* instance)
    {
        return SimBus.Open(iniFile, logFilePath, instanceName, instance);
    }

    /// <summary>
    /// Releases the bus: stops sampling and forgets it.
    /// </summary>
    internal static void ReleaseBus(ulong handle)
    {
        SimBus.Release(handle);
    }

    internal static EError LoadIniFile(ulong handle, string path)
    {
        SimBus bus = SimBus.Get(handle);
        bus?.Load(path);
        return bus == null ? EError.EInvalidHandle : EError.ENoError;
    }

    /// <summary>
    /// The last progress, 0 to 100, of a scan or firmware update.
    /// </summary>
    internal static int GetProgress(ulong handle)
    {
        SimBus bus = SimBus.Get(handle);
        return bus == null ? 0 : bus.Progress;
    }

    internal static void SetLogLevels(ulong handle, ELogLevels level, ELogLevels fileLevel)
    {
        SimBus bus = SimBus.Get(handle);
        if (bus != null)
        {
            bus.Level = level;
            bus.FileLevel = fileLevel;
        }
    }

    /// <summary>
    /// Every port of the ini is listed, as All asks.
    /// </summary>
    internal static void SetPortDetection(ulong handle, EPortDetectionType detectionType)
    {
        SimBus.Get(handle)?.Log(ELogLevels.Debug, "port detection {0}", detectionType);
    }

    internal static EError GetPort(ulong handle, int index, out ulong portId, out string url, out string name, out string description, out WyBusSerialPortType portType)
    {
        SimPort port = null;
        SimBus bus = SimBus.Get(handle);
        bool exists = bus != null && bus.GetPort(index, out port);
        portId = exists ? (ulong)index + 1 : 0;
        url = port?.Url;
        name = port?.Name;
        description = port?.Description;
        portType = exists ? port.Type : WyBusSerialPortType.Unspecified;
        return exists ? EError.ENoError : EError.EOutOfRange;
    }

    internal static EError ScanDevices(ulong handle, ScanRange[] scanRanges)
    {
        SimBus bus = SimBus.Get(handle);
        bus?.Scan(scanRanges);
        return bus == null ? EError.EInvalidHandle : EError.ENoError;
    }

    /// <summary>
    /// Stops a running scan or firmware update early.
    /// </summary>
    internal static void CancelRunningCommand(ulong handle)
    {
        SimBus bus = SimBus.Get(handle);
        if (bus != null)
        {
            bus.Cancelled = true;
        }
    }

    /// <summary>
    /// Forgets the found devices, reporting each as removed.
    /// </summary>
    internal static EError ClearDeviceList(ulong handle)
    {
        SimBus bus = SimBus.Get(handle);
        bus?.ForgetDevices();
        return bus == null ? EError.EInvalidHandle : EError.ENoError;
    }

    /// <summary>
    /// The stand-in holds no licence, so no pattern finds one.
    /// </summary>
    internal static EError GetLicenses(ulong handle, string pattern, out List<CWyBusLicense> licenses)
    {
        licenses = new List<CWyBusLicense>();
        SimBus bus = SimBus.Get(handle);
        bus?.Log(ELogLevels.Debug, "no licence matches {0}", pattern);
        return bus == null ? EError.EInvalidHandle : EError.ENoError;
    }

    /// <summary>
    /// Ends a running detection; none runs on the simulated bus.
    /// </summary>
    internal static EError CancelDetectDeviceConnected(ulong handle)
    {
        return SimBus.Get(handle) == null ? EError.EInvalidHandle : EError.ENoError;
    }

    /// <summary>
    /// Writes the interfaces, devices and their state to the log.
    /// </summary>
    internal static void DumpStatus(ulong handle)
    {
        SimBus.Get(handle)?.DumpStatus();
    }

    /// <summary>
    /// Writes the command in progress to the log.
    /// </summary>
    internal static void DumpRunningCommand(ulong handle)
    {
        SimBus.Get(handle)?.DumpRunningCommand();
    }

    /// <summary>
    /// Raises a trigger key press.
    /// </summary>
    internal static void SimulateTrigger(ulong handle)
    {
        SimBus.Get(handle)?.PressTrigger();
    }

    internal static EError ReadAngle(ulong handle, string url, out uint seqNr, out double value, out DateTime timeStamp, out WyBusValueStatus status)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device);
        seqNr = error == 0 ? device.NextSeqNr() : 0;
        value = error == 0 ? device.Angle() : 0;
        timeStamp = DateTime.Now;
        status = WyBusValueStatus.EStatusOk;
        return error;
    }

    internal static EError ReadRawAngle(ulong handle, string url, out double value)
    {
        return SimBus.Read(handle, url, device => device.NextAngle(), out value);
    }

    internal static EError ReadTemperature(ulong handle, string url, out double value)
    {
        return SimBus.Read(handle, url, device => device.Temperature, out value);
    }

    /// <summary>
    /// The temperature arrives later, from another thread, as a new value.
    /// </summary>
    internal static EError ReadTemperatureAsync(ulong handle, string url)
    {
        return SimBus.With(handle, url, device => ThreadPool.QueueUserWorkItem(state =>
            device.Bus.ReportValue(device, EReadOption.Temperature, new WyBusValue(device.NextSeqNr(), device.Temperature, DateTime.Now, WyBusValueStatus.EStatusOk))));
    }

    internal static EError ReadTemperatureCount(ulong handle, string url, out uint count)
    {
        return SimBus.Read(handle, url, device => device.TemperatureCount, out count);
    }

    internal static EError ReadTemperatureCoefficient(ulong handle, string url, out double coefficient)
    {
        return SimBus.Read(handle, url, device => device.Coefficient, out coefficient);
    }

    internal static EError WriteTemperatureCoefficient(ulong handle, string url, double coefficient)
    {
        return SimBus.With(handle, url, device => device.Coefficient = coefficient);
    }

    internal static EError ReadZeroOffset(ulong handle, string url, OffsetMode offsetMode, out double offset)
    {
        return SimBus.Read(handle, url, device => offsetMode == OffsetMode.Relative ? device.RelativeOffset : device.AbsoluteOffset, out offset);
    }

    internal static EError WriteZeroOffset(ulong handle, string url, OffsetMode offsetMode, double offset)
    {
        return SimBus.With(handle, url, device =>
        {
            if (offsetMode == OffsetMode.Relative)
            {
                device.RelativeOffset = offset;
            }
            else
            {
                device.AbsoluteOffset = offset;
            }
        });
    }

    internal static EError ReadOffsetMode(ulong handle, string url, out OffsetMode offsetMode)
    {
        return SimBus.Read(handle, url, device => device.OffsetMode, out offsetMode);
    }

    internal static EError WriteOffsetMode(ulong handle, string url, OffsetMode offsetMode)
    {
        return SimBus.With(handle, url, device => device.OffsetMode = offsetMode);
    }

    internal static EError ReadEepromData(ulong handle, string url, ushort address, ushort size, out byte[] data)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device);
        data = null;
        if (error == 0 && address + size > device.Eeprom.Length)
        {
            return EError.EOutOfRange;
        }
        if (error == 0)
        {
            data = new byte[size];
            Array.Copy(device.Eeprom, address, data, 0, size);
        }
        return error;
    }

    internal static EError WriteEepromData(ulong handle, string url, ushort address, byte[] data)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device);
        if (error == 0 && address + data.Length > device.Eeprom.Length)
        {
            return EError.EOutOfRange;
        }
        if (error == 0)
        {
            Array.Copy(data, 0, device.Eeprom, address, data.Length);
        }
        return error;
    }

    internal static EError WriteGateTime(ulong handle, string url, int gateTime)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device);
        if (error == 0 && (gateTime < device.MinGateTime || gateTime > device.MaxGateTime))
        {
            return EError.EOutOfRange;
        }
        if (error == 0)
        {
            device.GateTime = gateTime;
        }
        return error;
    }

    /// <summary>
    /// Restarts the device into its bootloader, where only a restart or an update reaches it, or
    /// back into measuring.
    /// </summary>
    internal static EError Restart(ulong handle, string url, bool bootloader)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device, true);
        if (error == 0)
        {
            device.Bootloader = bootloader;
        }
        return error;
    }

    /// <summary>
    /// Loads a file of one angle a line, which the device's readings then take in turn.
    /// </summary>
    internal static EError SetDataFile(ulong handle, string url, string fileName)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device);
        if (error != 0)
        {
            return error;
        }
        List<double> angles = new List<double>();
        try
        {
            foreach (string line in File.ReadAllLines(fileName))
            {
                if (line.Trim() != "")
                {
                    angles.Add(double.Parse(line, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is FormatException)
        {
            return EError.EFileError;
        }
        lock (device)
        {
            device.DataAngles = angles;
        }
        return EError.ENoError;
    }

    internal static EError SetMeasuringMode(ulong handle, string url, WyBusDeviceMeasuringMode mode, string[] urls)
    {
        return SimBus.With(handle, url, device =>
        {
            device.MeasuringMode = mode;
            device.MeasuringModeDevices = urls;
        });
    }

    internal static EError GetSwitchBoxPowerState(ulong handle, string url, out bool onOff)
    {
        return SimBus.Read(handle, url, device => device.PowerOn, out onOff);
    }

    internal static EError SetSwitchBoxPowerState(ulong handle, string url, bool onOff)
    {
        return SimBus.With(handle, url, device => device.PowerOn = onOff);
    }

    internal static EError EnablePortFeature(ulong handle, string url, EPortFeature feature, bool enable)
    {
        return SimBus.With(handle, url, device =>
        {
            if (enable)
            {
                device.PortFeatures.Add(feature);
            }
            else
            {
                device.PortFeatures.Remove(feature);
            }
        });
    }

    /// <summary>
    /// Connects or disconnects the device and reports its new state.
    /// </summary>
    internal static EError ConnectDevice(ulong handle, string url, bool connect)
    {
        return SimBus.With(handle, url, device =>
        {
            device.Connected = connect;
            device.Bus.ReportStatus(device);
        });
    }

    /// <summary>
    /// A device accepts a firmware made for its channel type and hardware revision.
    /// </summary>
    private static bool Accepts(SimDevice device, WyBusChannelType deviceType, string hwRevision)
    {
        return WyBusDevice.getDeviceTypeFromTypeName(device.TypeName) == deviceType && device.Hardware == hwRevision;
    }

    internal static EError CheckFirmware(ulong handle, string url, WyBusChannelType deviceType, string hwRevision, out bool accepted)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device, true);
        accepted = error == 0 && Accepts(device, deviceType, hwRevision);
        return error;
    }

    /// <summary>
    /// Progress reaches 100 on every path, so a refused update ends too.
    /// </summary>
    internal static EError UpdateFirmware(ulong handle, string url, WyBusChannelType deviceType, string hwRevision, ulong version)
    {
        SimDevice device;
        EError error = SimBus.Find(handle, url, out device, true);
        if (error == 0 && Accepts(device, deviceType, hwRevision))
        {
            return device.Bus.UpdateFirmware(device, version);
        }
        SimBus.Get(handle)?.ReportProgress(100);
        return error == 0 ? EError.EFirmwareRejected : error;
    }

    internal static EError StartSampling(ulong handle, EReadOption readOption, long samplingTimeMs, long bufferLengthMs, string[] urls)
    {
        SimBus bus = SimBus.Get(handle);
        return bus == null ? EError.EInvalidHandle : bus.StartSampling(readOption, samplingTimeMs, bufferLengthMs, urls);
    }

    /// <summary>
    /// Stops sampling; enabling does nothing, as sampling starts with StartSampling.
    /// </summary>
    internal static EError SetSamplingEnabled(ulong handle, bool enabled)
    {
        SimBus bus = SimBus.Get(handle);
        if (bus != null && !enabled)
        {
            bus.StopSampling();
        }
        return bus == null ? EError.EInvalidHandle : EError.ENoError;
    }

    /// <summary>
    /// Sets how many readings one angle sample averages.
    /// </summary>
    internal static void SetOversamplingRatio(ulong handle, int ratio)
    {
        SimBus bus = SimBus.Get(handle);
        if (bus != null)
        {
            bus.OversamplingRatio = Math.Max(1, ratio);
        }
    }

    internal static EError GetSampledValues(ulong handle, string url, EReadOption valueType, DateTime from, DateTime to, out List<WyBusValue> values)
    {
        return SimBus.Read(handle, url, device =>
        {
            lock (device)
            {
                return (valueType == EReadOption.Angle ? device.Angles : device.Temperatures).FindAll(value => value.TimeStamp >= from && value.TimeStamp <= to);
            }
        }, out values);
    }

    internal static EError GetRawCalibRecords(ulong handle, string url, DateTime from, DateTime to, out List<WyBusRawCalibRecord> records)
    {
        return SimBus.Read(handle, url, device =>
        {
            lock (device)
            {
                return device.Records.FindAll(record => record.TimeStamp >= from && record.TimeStamp <= to);
            }
        }, out records);
    }
}
