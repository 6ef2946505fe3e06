// Stand-in for the native driver library wyBusLib and the sensors behind it, which cannot be had
// here. It simulates a bus read from an ini file (see README.md): the ports, and devices that answer
// from the ini's values and keep what is written to them. Module1.Native.cs calls into it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Calsaria.WyBus;
using wyBusLib;

internal class SimPort
{
    public string Url, Name, Description;
    public WyBusSerialPortType Type;
}

internal class SimDevice
{
    public SimBus Bus;
    public string Url, PortUrl, Name, Serial, TypeName, Hardware, Parent, Postfix;
    public byte Address, SubAddress;
    public WyBusProtocolType Protocol;
    public ulong Firmware;
    public double AngleValue, Temperature, F1, F2;
    public uint TemperatureCount;
    public int MinGateTime, MaxGateTime, GateTime, BaseLength;

    // What the library writes to the device.
    public double RelativeOffset, AbsoluteOffset, Coefficient;
    public OffsetMode OffsetMode;
    public bool Bootloader, Connected, PowerOn;
    public WyBusDeviceMeasuringMode MeasuringMode;
    public string[] MeasuringModeDevices = new string[0];
    public readonly HashSet<EPortFeature> PortFeatures = new HashSet<EPortFeature>();
    public readonly byte[] Eeprom = new byte[256];
    public List<double> DataAngles = new List<double>();
    private int _dataIndex;
    private uint _seqNr;

    public readonly List<WyBusValue> Angles = new List<WyBusValue>();
    public readonly List<WyBusValue> Temperatures = new List<WyBusValue>();
    public readonly List<WyBusRawCalibRecord> Records = new List<WyBusRawCalibRecord>();

    public uint NextSeqNr()
    {
        lock (this) return _seqNr++;
    }

    /// <summary>
    /// The raw angle: the ini's, or the data file's angles in turn.
    /// </summary>
    public double NextAngle()
    {
        lock (this)
        {
            return DataAngles.Count == 0 ? AngleValue : DataAngles[_dataIndex++ % DataAngles.Count];
        }
    }

    public double Angle()
    {
        return NextAngle() - (OffsetMode == OffsetMode.Relative ? RelativeOffset : AbsoluteOffset);
    }

    /// <summary>
    /// Buffers a sample and drops those older than the buffer length.
    /// </summary>
    public WyBusValue AddSample(List<WyBusValue> buffer, double value, DateTime now, long bufferMs)
    {
        lock (this)
        {
            WyBusValue sample = new WyBusValue(_seqNr++, value, now, WyBusValueStatus.EStatusOk);
            buffer.Add(sample);
            buffer.RemoveAll(old => old.TimeStamp < now.AddMilliseconds(-bufferMs));
            return sample;
        }
    }

    public uint Features()
    {
        uint features = 1u << (int)WyBusDeviceFeature.FirmwareUpdate;
        switch (TypeName)
        {
            case "MultiTC":
                return features | 1u << (int)WyBusDeviceFeature.PowerSwitch;
            case "BlueTC":
            case "LevelMETER2000":
            case "calsariaCONNECT":
            case "calsariaCONNECT cable":
                return features;
            case "BlueMeter":
            case "BlueMeterSigma":
                features |= 1u << (int)WyBusDeviceFeature.MeasuringMode;
                break;
        }
        return features | 1u << (int)WyBusDeviceFeature.Inclination | 1u << (int)WyBusDeviceFeature.Temperature;
    }
}

internal unsafe class SimBus
{
    private static readonly Dictionary<ulong, SimBus> Buses = new Dictionary<ulong, SimBus>();
    private static ulong _lastHandle;

    private readonly IntPtr _instance;
    private readonly string _logFile, _instanceName;
    private string _iniFile;
    public ELogLevels Level = ELogLevels.Info, FileLevel = ELogLevels.Info;
    public int OversamplingRatio = 1;
    public volatile bool Cancelled;
    public int Progress;
    private string _running = "none";
    private List<SimPort> _ports = new List<SimPort>();
    private List<SimDevice> _devices = new List<SimDevice>();
    private readonly HashSet<string> _found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private Timer _samplingTimer;
    private Sampling _sampling;

    private class Sampling
    {
        public EReadOption Option;
        public SimDevice[] Devices;
        public long SamplingMs, BufferMs;
    }

    public static ulong Open(string iniFile, string logFile, string instanceName, void* instance)
    {
        SimBus bus = new SimBus(iniFile, logFile, instanceName, instance);
        lock (Buses)
        {
            Buses[++_lastHandle] = bus;
            return _lastHandle;
        }
    }

    public static SimBus Get(ulong handle)
    {
        SimBus bus;
        lock (Buses) return Buses.TryGetValue(handle, out bus) ? bus : null;
    }

    public static void Release(ulong handle)
    {
        SimBus bus = Get(handle);
        if (bus != null)
        {
            bus.StopSampling();
            lock (Buses) Buses.Remove(handle);
        }
    }

    /// <summary>
    /// Finds a device on the bus; one in its bootloader answers only where inBootloader allows.
    /// </summary>
    public static EError Find(ulong handle, string url, out SimDevice device, bool inBootloader = false)
    {
        SimBus bus = Get(handle);
        device = null;
        return bus == null ? EError.EInvalidHandle : bus.FindDevice(url, out device, inBootloader);
    }

    public EError FindDevice(string url, out SimDevice device, bool inBootloader = false)
    {
        lock (this) device = _devices.Find(known => string.Equals(known.Url, url, StringComparison.OrdinalIgnoreCase));
        if (device == null)
        {
            return EError.EDeviceNotFound;
        }
        return device.Bootloader && !inBootloader ? EError.EBootloaderActive : EError.ENoError;
    }

    public static EError With(ulong handle, string url, Action<SimDevice> action)
    {
        SimDevice device;
        EError error = Find(handle, url, out device);
        if (error == 0)
        {
            action(device);
        }
        return error;
    }

    public static EError Read<T>(ulong handle, string url, Func<SimDevice, T> read, out T value)
    {
        SimDevice device;
        EError error = Find(handle, url, out device);
        value = error == 0 ? read(device) : default(T);
        return error;
    }

    private SimBus(string iniFile, string logFile, string instanceName, void* instance)
    {
        _instance = new IntPtr(instance);
        _logFile = logFile ?? "";
        _instanceName = instanceName ?? "";
        Load(string.IsNullOrEmpty(iniFile) ? "wyBus.ini" : iniFile);
    }

    public void Log(ELogLevels level, string format, params object[] args)
    {
        string line = string.Format("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, _instanceName, level, string.Format(CultureInfo.InvariantCulture, format, args));
        if (_logFile != "")
        {
            if (level <= FileLevel)
            {
                lock (this) File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }
        else if (level <= Level)
        {
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Reads the ports and devices from the ini file; a missing file gives a bus with no ports.
    /// </summary>
    public void Load(string iniFile)
    {
        _iniFile = string.IsNullOrEmpty(iniFile) ? _iniFile : iniFile;
        List<SimPort> ports = new List<SimPort>();
        List<SimDevice> devices = new List<SimDevice>();
        string[] section = null;
        Dictionary<string, string> values = null;
        // A closing "[]" ends the last section.
        foreach (string text in (File.Exists(_iniFile) ? File.ReadAllText(_iniFile) + "\n[]" : "[]").Split('\n'))
        {
            string line = text.Split(';')[0].Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith("["))
            {
                if (section != null && section[0] == "interface")
                {
                    ports.Add(MakePort(section[1].Trim(), values));
                }
                else if (section != null && section[0] == "device")
                {
                    devices.Add(MakeDevice(section[1].Trim(), values));
                }
                section = line.Trim('[', ']').Split(new[] { ' ' }, 2);
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            else if (equals > 0 && values != null)
            {
                values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        lock (this)
        {
            _ports = ports;
            _devices = devices;
        }
        Log(ELogLevels.Debug, "read {0}: {1} ports, {2} devices", _iniFile, ports.Count, devices.Count);
    }

    private static string Value(Dictionary<string, string> values, string key, string defaultValue)
    {
        string value;
        return values.TryGetValue(key, out value) && value != "" ? value : defaultValue;
    }

    private static double Number(Dictionary<string, string> values, string key)
    {
        return double.Parse(Value(values, key, "0"), CultureInfo.InvariantCulture);
    }

    private static SimPort MakePort(string url, Dictionary<string, string> values)
    {
        return new SimPort
        {
            Url = url,
            Name = Value(values, "name", url),
            Description = Value(values, "description", ""),
            Type = (WyBusSerialPortType)Enum.Parse(typeof(WyBusSerialPortType), Value(values, "type", "Unspecified"))
        };
    }

    private SimDevice MakeDevice(string url, Dictionary<string, string> values)
    {
        Match match = Regex.Match(url, @"^(.+):(\d+)\.(\d+)$");
        string serial = Value(values, "serial", "");
        return new SimDevice
        {
            Bus = this,
            Url = url,
            PortUrl = match.Groups[1].Value,
            Address = byte.Parse(match.Groups[2].Value),
            SubAddress = byte.Parse(match.Groups[3].Value),
            TypeName = Value(values, "type", ""),
            Serial = serial,
            Name = Value(values, "name", serial),
            Protocol = (WyBusProtocolType)Enum.Parse(typeof(WyBusProtocolType), Value(values, "protocol", "Standard")),
            Firmware = ulong.Parse(Value(values, "firmware", "0")),
            Hardware = Value(values, "hardware", ""),
            Parent = Value(values, "parent", ""),
            AngleValue = Number(values, "angle"),
            Temperature = Number(values, "temperature"),
            TemperatureCount = uint.Parse(Value(values, "tempcount", "0")),
            F1 = Number(values, "f1"),
            F2 = Number(values, "f2"),
            MinGateTime = int.Parse(Value(values, "mingatetime", "0")),
            MaxGateTime = int.Parse(Value(values, "maxgatetime", "0")),
            BaseLength = int.Parse(Value(values, "baselength", "0")),
            Postfix = Value(values, "postfix", "")
        };
    }

    public bool GetPort(int index, out SimPort port)
    {
        lock (this) port = index < _ports.Count ? _ports[index] : null;
        return port != null;
    }

    public void ReportProgress(int progress)
    {
        Progress = progress;
        Module1.RaiseProgressFromHandle(_instance.ToPointer(), progress);
    }

    /// <summary>
    /// Probes each range's ports (none given: every port), addresses and protocol (All: any),
    /// reporting each device once and the progress from 0 to 100, also when cancelled.
    /// </summary>
    public void Scan(ScanRange[] ranges)
    {
        if (ranges == null || ranges.Length == 0)
        {
            ranges = new[] { new ScanRange(0, 255, new string[0]) };
        }
        List<SimDevice> devices;
        List<string[]> rangePorts = new List<string[]>();
        int total = 0;
        lock (this)
        {
            devices = new List<SimDevice>(_devices);
            foreach (ScanRange range in ranges)
            {
                string[] ports = range.PortUrls == null || range.PortUrls.Length == 0 ? _ports.ConvertAll(port => port.Url).ToArray() : range.PortUrls;
                rangePorts.Add(ports);
                total += ports.Length * (range.To - range.From + 1);
            }
        }
        Cancelled = false;
        _running = "scan";
        ReportProgress(0);
        HashSet<string> hits = new HashSet<string>();
        int probes = 0;
        for (int index = 0; index < ranges.Length; index++)
        {
            ScanRange range = ranges[index];
            foreach (string port in rangePorts[index])
            {
                for (int address = range.From; address <= range.To && !Cancelled; address++)
                {
                    foreach (SimDevice device in devices)
                    {
                        if (string.Equals(device.PortUrl, port, StringComparison.OrdinalIgnoreCase) && device.Address == address
                            && (range.Protocol == WyBusProtocolType.All || device.Protocol == range.Protocol) && hits.Add(device.Url))
                        {
                            lock (this) _found.Add(device.Url);
                            TDeviceInfo info = DeviceInfo(device, devices);
                            Module1.RaiseDeviceFoundFromHandle(_instance.ToPointer(), &info);
                        }
                    }
                    int progress = Math.Min(99, ++probes * 100 / total);
                    if (progress != Progress)
                    {
                        ReportProgress(progress);
                    }
                }
            }
        }
        _running = "none";
        ReportProgress(100);
    }

    private static void Put(char* target, string text, int size)
    {
        int length = Math.Min(text.Length, size - 1);
        for (int index = 0; index < length; index++)
        {
            target[index] = text[index];
        }
        target[length] = '\0';
    }

    private TDeviceInfo DeviceInfo(SimDevice device, List<SimDevice> devices)
    {
        TDeviceInfo info = new TDeviceInfo();
        Put(info.url, device.Url, 64);
        Put(info.name, device.Name, 32);
        Put(info.serialNumber, device.Serial, 32);
        Put(info.typeName, device.TypeName, 32);
        Put(info.parentSerialNumber, device.Parent, 32);
        Put(info.hardwareRevision, device.Hardware, 16);
        Put(info.subDevicePostfix, device.Postfix, 16);
        info.deviceId = devices.IndexOf(device) + 1;
        info.address = device.Address;
        info.subAddress = device.SubAddress;
        info.firmware = device.Firmware;
        info.features = device.Features();
        info.calibrationStatus = WyBusCalibratioStatus.Calibrated;
        info.deviceStatus = device.Bootloader ? WyBusDeviceStatus.Bootloader : WyBusDeviceStatus.Ok;
        // A unit that others sit behind passes their traffic on.
        info.isProxyDevice = device.Serial != "" && devices.Exists(other => other.Parent == device.Serial);
        info.minGateTime = device.MinGateTime;
        info.maxGateTime = device.MaxGateTime;
        info.baseLength = device.BaseLength;
        return info;
    }

    /// <summary>
    /// Forgets the found devices, reporting each as removed.
    /// </summary>
    public void ForgetDevices()
    {
        List<string> urls;
        lock (this)
        {
            urls = new List<string>(_found);
            _found.Clear();
        }
        foreach (string url in urls)
        {
            Module1.RaiseDeviceRemovedFromHandle(_instance.ToPointer(), url);
        }
    }

    public void ReportValue(SimDevice device, EReadOption valueType, WyBusValue value)
    {
        Module1.RaiseNewValueFromHandle(_instance.ToPointer(), device.Name, valueType, value.SequenceNumber, value.Value, value.TimeStamp, WyBusValueStatus.EStatusOk);
    }

    public void ReportStatus(SimDevice device)
    {
        Module1.RaiseDeviceStatusFromHandle(_instance.ToPointer(), device.Name, device.Connected ? EWyBusDeviceStatus.Connected : EWyBusDeviceStatus.Disconnected);
    }

    public void PressTrigger()
    {
        Module1.RaiseKeyPressedFromHandle(_instance.ToPointer(), WyBusKeyType.Trigger, "1");
    }

    /// <summary>
    /// Samples the devices every sampling time, replacing a running sampling; each angle sample
    /// averages as many readings as the oversampling ratio says.
    /// </summary>
    public EError StartSampling(EReadOption option, long samplingMs, long bufferMs, string[] urls)
    {
        Sampling sampling = new Sampling { Option = option, Devices = new SimDevice[urls.Length], SamplingMs = samplingMs, BufferMs = bufferMs };
        for (int index = 0; index < urls.Length; index++)
        {
            EError error = FindDevice(urls[index], out sampling.Devices[index]);
            if (error != 0)
            {
                return error;
            }
        }
        StopSampling();
        foreach (SimDevice device in sampling.Devices)
        {
            lock (device)
            {
                device.Angles.Clear();
                device.Temperatures.Clear();
                device.Records.Clear();
            }
        }
        lock (this)
        {
            _sampling = sampling;
            _samplingTimer = new Timer(Sample, sampling, samplingMs, Math.Max(1, samplingMs));
        }
        Log(ELogLevels.Debug, "sampling {0} devices every {1} ms", urls.Length, samplingMs);
        return EError.ENoError;
    }

    public void StopSampling()
    {
        lock (this)
        {
            _samplingTimer?.Dispose();
            _samplingTimer = null;
            _sampling = null;
        }
    }

    private void Sample(object state)
    {
        Sampling sampling = (Sampling)state;
        DateTime now = DateTime.Now;
        foreach (SimDevice device in sampling.Devices)
        {
            if (_sampling != sampling || device.Bootloader)
            {
                continue;
            }
            if (sampling.Option.HasFlag(EReadOption.Angle))
            {
                double sum = 0;
                int ratio = OversamplingRatio;
                for (int reading = 0; reading < ratio; reading++)
                {
                    sum += device.Angle();
                }
                ReportValue(device, EReadOption.Angle, device.AddSample(device.Angles, sum / ratio, now, sampling.BufferMs));
            }
            if (sampling.Option.HasFlag(EReadOption.Temperature))
            {
                ReportValue(device, EReadOption.Temperature, device.AddSample(device.Temperatures, device.Temperature, now, sampling.BufferMs));
            }
            if (sampling.Option.HasFlag(EReadOption.Frequency))
            {
                lock (device)
                {
                    device.Records.Add(new WyBusRawCalibRecord(device.NextSeqNr(), (ushort)device.TemperatureCount, device.F1, device.F2, now));
                    device.Records.RemoveAll(old => old.TimeStamp < now.AddMilliseconds(-sampling.BufferMs));
                }
            }
        }
    }

    /// <summary>
    /// Reports the progress from 0 to 100 on every path; the device runs the new version only
    /// when the update was not cancelled.
    /// </summary>
    public EError UpdateFirmware(SimDevice device, ulong version)
    {
        Cancelled = false;
        _running = "firmware update of " + device.Url;
        for (int progress = 0; progress < 100 && !Cancelled; progress += 10)
        {
            ReportProgress(progress);
        }
        bool cancelled = Cancelled;
        if (!cancelled)
        {
            // The top bit marks the number as packed, as CWyBusVersion reads it.
            device.Firmware = version | 1UL << 63;
        }
        _running = "none";
        ReportProgress(100);
        return cancelled ? EError.ECancelled : EError.ENoError;
    }

    public void DumpStatus()
    {
        lock (this)
        {
            foreach (SimPort port in _ports)
            {
                Log(ELogLevels.Info, "interface {0}: {1}, {2}, {3}", port.Url, port.Name, port.Type, port.Description);
            }
            foreach (SimDevice device in _devices)
            {
                Log(ELogLevels.Info, "device {0}: {1} {2}, serial {3}, firmware {4}, hardware {5}, found {6}, connected {7}, bootloader {8}, "
                    + "offset mode {9}, relative offset {10}, absolute offset {11}, gate time {12}, measuring mode {13} with [{14}], power {15}, port features [{16}]",
                    device.Url, device.TypeName, device.Name, device.Serial, new CWyBusVersion(device.Firmware), device.Hardware, _found.Contains(device.Url),
                    device.Connected, device.Bootloader, device.OffsetMode, device.RelativeOffset, device.AbsoluteOffset, device.GateTime,
                    device.MeasuringMode, string.Join(", ", device.MeasuringModeDevices), device.PowerOn ? "on" : "off", string.Join(", ", device.PortFeatures));
            }
            Sampling sampling = _sampling;
            Log(ELogLevels.Info, sampling == null ? "sampling off" : "sampling {0} of {1} devices every {2} ms", sampling?.Option, sampling?.Devices.Length, sampling?.SamplingMs);
        }
    }

    public void DumpRunningCommand()
    {
        Log(ELogLevels.Info, "running command: {0}", _running);
    }
}
