/*
 * Covers finding interfaces and devices. It tests listing and looking up interfaces, scans of
 * whole buses or of ScanRange limits on addresses, ports and protocol, background scans and their
 * cancellation, the events a scan raises, device lookups and types, and clearing the device list.
 * Names reduces a device list to its names, so the tests compare order as well as content. The
 * tests share one configuration of two ports and nine devices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Calsaria.WyBus;
using Xunit;

namespace WyBusCLR.Tests
{
    public class ScanTests
    {
        private static string[] Names(IEnumerable<WyBusDevice> devices)
        {
            return devices.Select(device => device.Name).ToArray();
        }

        [Fact]
        public void ListsAndFindsInterfaces()
        {
            WyBus bus = TestBus.Open();
            List<WyBusInterface> interfaces = bus.ListInterfaces();
            Assert.Equal(new[] { "COM1", "COM2" }, interfaces.Select(port => port.Name));
            // GetInterface resolves a PortId, a device URL on the port, or the port name to the
            // same interface object.
            Assert.Same(interfaces[1], bus.GetInterface(interfaces[1].PortId));
            Assert.Same(interfaces[0], bus.GetInterface("rs485://com1:3.1"));
            Assert.Same(interfaces[0], bus.GetInterface("COM1"));
            Assert.True(interfaces[0].IsCalsariaPort);
            Assert.False(interfaces[1].IsCalsariaPort);
            Assert.Equal("USB adapter COM1", interfaces[0].LongName);
            Assert.NotNull(interfaces[0].Icon);
        }

        [Fact]
        public void ScansAndReportsEachDeviceAndTheProgress()
        {
            WyBus bus = TestBus.Open();
            List<string> found = new List<string>();
            List<string> always = new List<string>();
            List<int> progress = new List<int>();
            bus.OnDeviceFound += (wyBus, device) => found.Add(device.Name);
            bus.OnDeviceFoundAlways += (wyBus, device, newDevice) => always.Add(device.Name + ":" + newDevice);
            bus.OnProgressUpdate += value => progress.Add(value);

            // Only devices at addresses 1 to 4 on com1 are scanned, which yields the two sub
            // devices at address 3.
            List<WyBusDevice> devices = bus.ListDevices(new ScanRange(1, 4, "rs485://com1"));
            Assert.Equal(new[] { "A1001", "Z100-Y" }, Names(devices));
            // Progress starts at 0 and ends at 100, and IsSearching is false once the scan
            // returns.
            Assert.Equal(0, progress.First());
            Assert.Equal(100, progress.Last());
            Assert.Equal(100, bus.Progress);
            Assert.False(bus.IsSearching);

            // A full rescan returns the objects already known. OnDeviceFound fires once per device
            // across both scans, nine times in all, while OnDeviceFoundAlways fires on every find,
            // with newDevice false for devices seen before.
            List<WyBusDevice> all = bus.ListDevices();
            Assert.Equal(9, all.Count);
            Assert.Same(devices[0], all[0]);
            Assert.Equal(9, bus.AvailableDevices.Count);
            Assert.Equal(9, found.Count);
            Assert.Contains("A1001:False", always);
            Assert.Contains("Sigma:True", always);
        }

        [Fact]
        public void ScanRangesKeepToTheirPortsAddressesAndProtocol()
        {
            WyBus bus = TestBus.Open();
            // An empty port list scans every interface.
            Assert.Equal(new[] { "T4001", "C5001" }, Names(bus.ListDevices(new ScanRange(1, 2, new string[0]))));
            Assert.Equal(new[] { "A1001", "Z100-Y" }, Names(bus.ListDevices(new ScanRange(3, 3, bus.AvailableInterfaces[0]))));
            // At address 5 the M2001 answers only the Extended protocol, so a Standard range finds
            // nothing there.
            Assert.Empty(bus.ListDevices(new ScanRange(5, 5, WyBusProtocolType.Standard, "rs485://com1")));
            Assert.Equal(new[] { "M2001" }, Names(bus.ListDevices(new ScanRange(5, 5, WyBusProtocolType.Extended, "rs485://com1"))));
            // The upper bound 255 is included, and only com2 is scanned.
            Assert.Equal(new[] { "Sigma" }, Names(bus.ListDevices(new ScanRange(9, 255, "rs485://com2"))));
        }

        [Fact]
        public void ScansInTheBackground()
        {
            WyBus bus = TestBus.Open();
            List<WyBusDevice> result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            // ListDevicesAsync returns an event that gets signalled, and it also passes the device
            // list to the callback.
            AutoResetEvent scanned = bus.ListDevicesAsync(devices => { result = devices; done.Set(); }, "rs485://com1");
            Assert.True(scanned.WaitOne(5000));
            Assert.True(done.WaitOne(5000));
            // The Extended device at address 5 is found as by ListDevices(urls).
            Assert.Equal(new[] { "A1001", "Z100-Y", "L3001", "A1002", "M2001" }, Names(result));
        }

        [Fact]
        public void CancelEndsABackgroundScanEarly()
        {
            WyBus bus = TestBus.Open();
            // Cancel is called from inside the running scan, at the first progress report strictly
            // between 0 and 100.
            bus.OnProgressUpdate += progress =>
            {
                if (progress > 0 && progress < 100)
                {
                    bus.Cancel();
                }
            };
            List<WyBusDevice> result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            bus.ListDevicesAsync(devices => { result = devices; done.Set(); }, new ScanRange(0, 255, new string[0]));
            Assert.True(done.WaitOne(5000));
            // Devices found before the cancel are still returned, and the scan finishes with
            // progress 100 and IsSearching false.
            Assert.Equal(new[] { "A1001", "Z100-Y", "M2001" }, Names(result));
            Assert.Equal(100, bus.Progress);
            Assert.False(bus.IsSearching);
        }

        [Fact]
        public void FindsDevicesAndTheirIdentity()
        {
            WyBus bus = TestBus.Scanned();
            // With one number GetDevice takes the address and returns sub device 1; a second
            // number selects the sub device, so 3 and 2 give Z100-Y.
            WyBusDevice blueLevel = bus.GetDevice(3);
            Assert.IsType<WyBusDeviceBlueLEVEL>(blueLevel);
            Assert.Equal("Z100-Y", bus.GetDevice(3, 2).Name);
            Assert.Equal(200, bus.GetDevice(3, 2).BaseLength);
            Assert.Equal("-Y", bus.GetDevice(3, 2).SubDevicePostfix);
            Assert.Same(blueLevel, bus.GetDevice("A1001"));
            Assert.Same(blueLevel, bus.GetDevice("rs485://com1:3.1"));
            Assert.Equal("Sigma", bus.GetDevice("S7001").Name);
            // Name lookup is exact: the sub device is named Z100-Y, so Z100 returns null rather
            // than throwing.
            Assert.Null(bus.GetDevice("Z100"));
            Assert.Equal("Sigma", bus.GetMeasuringDevice("S7001").Name);
            // AvailableMeasuringDevices leaves out L3001, T4001 and C5001, and the expected order
            // follows the names, not the scan.
            Assert.Equal(new[] { "A1001", "A1002", "M2001", "Sigma", "W6001", "Z100-Y" }, Names(bus.AvailableMeasuringDevices));

            // A1002's parent is L3001, which counts as both a proxy and a display device.
            Assert.Equal("L3001", bus.GetDevice("A1002").ParentDevice.Name);
            Assert.True(bus.GetDevice("L3001").IsProxyDevice);
            Assert.True(bus.GetDevice("L3001").IsDisplayDevice);
            Assert.Equal("3.12", blueLevel.Version);
            Assert.Equal(WyBusChannelType.BlueLevel, blueLevel.ChannelType);
            Assert.Equal("COM1", blueLevel.Interface.Name);
            Assert.True(blueLevel.Supports(WyBusDeviceFeature.Inclination));
            Assert.False(bus.GetDevice("T4001").Supports(WyBusDeviceFeature.Inclination));
            Assert.NotNull(blueLevel.Icon);

            // Each model gets its own class, while the Z100-Y sub device is a plain
            // WyBusMeasuringDevice.
            Assert.IsType<WyBusMeasuringDevice>(bus.GetDevice("Z100-Y"));
            Assert.IsType<WyBusDeviceBlueMeter>(bus.GetDevice("M2001"));
            Assert.IsType<WyBusDeviceLevelmeter2000>(bus.GetDevice("L3001"));
            Assert.IsType<WyBusDeviceMultiTC>(bus.GetDevice("T4001"));
            Assert.IsType<WyBusDeviceBlueTC>(bus.GetDevice("C5001"));
            Assert.IsType<WyBusDeviceCalsariaConnect>(bus.GetDevice("W6001"));
            Assert.IsType<WyBusDeviceBlueMeterSigma>(bus.GetDevice("Sigma"));
        }

        [Fact]
        public void ForgetsTheFoundDevices()
        {
            WyBus bus = TestBus.Scanned();
            List<WyBusDevice> removed = new List<WyBusDevice>();
            bus.OnDeviceRemoved += (wyBus, device) => removed.Add(device);
            WyBusDevice blueLevel = bus.GetDevice("A1001");
            // Clearing the list raises OnDeviceRemoved for all nine devices.
            bus.clearDeviceList();
            Assert.Equal(9, removed.Count);
            Assert.Empty(bus.AvailableDevices);

            List<WyBusDevice> found = new List<WyBusDevice>();
            bus.OnDeviceFound += (wyBus, device) => found.Add(device);
            // A rescan after clearing hands back the same A1001 object as before.
            bus.ListDevices(new ScanRange(3, 3, "rs485://com1"));
            Assert.Same(blueLevel, found[0]);
        }
    }
}
