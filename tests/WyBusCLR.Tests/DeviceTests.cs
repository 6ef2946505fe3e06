/*
 * Exercises single devices after a scan: direct reads, reads through OnTemperatureReceived,
 * failures once a device is gone or in its bootloader, zero offsets, EEPROM and gate-time bounds,
 * model-specific operations as shown by dumpStatus, and the connection and key events. AssertFails
 * checks two things: that the call throws WyBusException, and that its ErrorCode equals the given
 * wyBusLib.EError value cast to int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Calsaria.WyBus;
using Xunit;

namespace WyBusCLR.Tests
{
    public class DeviceTests
    {
        private static void AssertFails(wyBusLib.EError error, Action call)
        {
            Assert.Equal((int)error, Assert.Throws<WyBusException>(call).ErrorCode);
        }

        [Fact]
        public void ReadsValuesNow()
        {
            WyBus bus = TestBus.Scanned();
            WyBusMeasuringDevice device = bus.GetMeasuringDevice("A1001");
            WyBusValue first = device.ReadAngle();
            WyBusValue second = device.ReadAngle();
            Assert.Equal(0.5, second.Value);
            Assert.True(second.isValid);
            // Each read takes a fresh sequence number, one above the previous read.
            Assert.Equal(first.SequenceNumber + 1, second.SequenceNumber);
            Assert.True(DateTime.Now - second.TimeStamp < TimeSpan.FromSeconds(5));
            Assert.Equal(0.5, device.ReadRawAngle());
            Assert.Equal(21.5, device.ReadTemperature());
            Assert.Equal(30512u, device.ReadTemperatureCount());

            ManualResetEvent received = new ManualResetEvent(false);
            double temperature = 0;
            // The handler runs on another thread, so the test blocks on the event for up to five
            // seconds before reading temperature.
            bus.OnTemperatureReceived += (wyBus, sender, value) => { temperature = value.Value; received.Set(); };
            device.ReadTemperatureAsync();
            Assert.True(received.WaitOne(5000));
            Assert.Equal(21.5, temperature);
        }

        [Fact]
        public void ADeviceGoneFromTheBusFails()
        {
            WyBus bus = TestBus.Scanned();
            WyBusMeasuringDevice device = bus.GetMeasuringDevice("A1001");
            // Reloading an ini that keeps the interface but lists no devices leaves the device
            // object in hand, and its calls then fail with EDeviceNotFound.
            bus.loadIniFile(TestBus.Write("[interface rs485://com1]\ntype=Rs485\n"));
            AssertFails(wyBusLib.EError.EDeviceNotFound, () => device.ReadAngle());
            AssertFails(wyBusLib.EError.EDeviceNotFound, () => bus.StartSampling(WyBusValueType.Angle, TimeSpan.FromMilliseconds(10), TimeSpan.FromSeconds(1), device));
        }

        [Fact]
        public void KeepsZeroOffsetsAndTheOffsetMode()
        {
            WyBusMeasuringDevice device = TestBus.Scanned().GetMeasuringDevice("A1001");
            device.RelativeZeroOffset = 0.125;
            device.AbsoluteZeroOffset = 0.25;
            Assert.Equal(0.125, device.RelativeZeroOffset);
            Assert.Equal(0.25, device.AbsoluteZeroOffset);
            Assert.Equal(OffsetMode.Relative, device.OffsetMode);
            // The offset is subtracted from the raw angle. In the default Relative mode 0.5 -
            // 0.125 gives 0.375, and in Absolute mode below 0.5 - 0.25 gives 0.25, while
            // ReadRawAngle ignores both.
            Assert.Equal(0.375, device.ReadAngle().Value);
            device.OffsetMode = OffsetMode.Absolute;
            Assert.Equal(OffsetMode.Absolute, device.OffsetMode);
            Assert.Equal(0.25, device.ReadAngle().Value);
            Assert.Equal(0.5, device.ReadRawAngle());
        }

        [Fact]
        public void KeepsMemoryAndSettingsWithinTheirBounds()
        {
            WyBus bus = TestBus.Scanned();
            WyBusMeasuringDevice device = bus.GetMeasuringDevice("A1001");
            // Six bytes from address 250 fill 250 to 255, the last valid address. Reading five
            // from 251 ends at 255, but reading six from 251 or writing two at 255 would reach 256
            // and fails with EOutOfRange.
            device.WriteEepromData(250, 1, 2, 3, 4, 5, 6);
            Assert.Equal(new byte[] { 2, 3, 4, 5, 6 }, device.ReadEepromData(251, 5));
            AssertFails(wyBusLib.EError.EOutOfRange, () => device.ReadEepromData(251, 6));
            AssertFails(wyBusLib.EError.EOutOfRange, () => device.WriteEepromData(255, 1, 2));

            // Gate times from 1 to 100 are accepted; 0 and 101 lie just outside that range.
            device.WriteGateTime(1);
            device.WriteGateTime(100);
            AssertFails(wyBusLib.EError.EOutOfRange, () => device.WriteGateTime(0));
            AssertFails(wyBusLib.EError.EOutOfRange, () => device.WriteGateTime(101));

            // Restarting into the bootloader makes measurement calls fail with EBootloaderActive.
            // DeviceStatus is checked only after a rescan with ListDevices, and Restart(false)
            // brings the device back to Ok.
            device.Restart(true);
            AssertFails(wyBusLib.EError.EBootloaderActive, () => device.ReadAngle());
            bus.ListDevices();
            Assert.Equal(WyBusDeviceStatus.Bootloader, device.DeviceStatus);
            device.Restart(false);
            bus.ListDevices();
            Assert.Equal(WyBusDeviceStatus.Ok, device.DeviceStatus);
            Assert.Equal(0.5, device.ReadAngle().Value);
        }

        [Fact]
        public void ModelFunctionsReachTheBus()
        {
            string logFile;
            WyBus bus = TestBus.Scanned(out logFile);
            // Both the M2001 and the Sigma device take the A1001 as their differential reference,
            // which the log later shows by URL, exactly twice.
            WyBusDevice blueLevel = bus.GetDevice("A1001");
            ((WyBusDeviceBlueMeter)bus.GetDevice("M2001")).SetMeasuringMode(WyBusDeviceMeasuringMode.Differential, blueLevel);
            ((WyBusDeviceBlueMeterSigma)bus.GetDevice("Sigma")).SetMeasuringMode(WyBusDeviceMeasuringMode.Differential, blueLevel);
            // The T4001 starts with power off and keeps the value set through PowerState.
            WyBusDeviceMultiTC multiTC = (WyBusDeviceMultiTC)bus.GetDevice("T4001");
            Assert.False(multiTC.PowerState);
            multiTC.PowerState = true;
            Assert.True(multiTC.PowerState);
            ((WyBusDeviceCalsariaConnect)bus.GetDevice("W6001")).enableFeatureOnPort(wyBusLib.EPortFeature.Termination, true);
            // dumpStatus writes one line per device with every setting. The expected substrings
            // therefore fix the exact format, including the T4001's empty hardware and firmware
            // 0.00 and the enabled Termination port feature.
            bus.dumpStatus();
            string log = File.ReadAllText(logFile);
            Assert.Contains("M2001, serial M2001, firmware 2.05, hardware A, found True, connected False, bootloader False, offset mode Relative, relative offset 0, absolute offset 0, gate time 0, measuring mode Differential with [rs485://com1:3.1]", log);
            Assert.Contains("Sigma, serial S7001", log);
            Assert.Equal(2, log.Split(new[] { "measuring mode Differential with [rs485://com1:3.1]" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("T4001, serial T4001, firmware 0.00, hardware , found True, connected False, bootloader False, offset mode Relative, relative offset 0, absolute offset 0, gate time 0, measuring mode Single with [], power on", log);
            Assert.Contains("power off, port features [Termination]", log);
        }

        [Fact]
        public void ReportsTheConnectionStateOfEveryDeviceType()
        {
            WyBus bus = TestBus.Scanned();
            List<string> statuses = new List<string>();
            // Only changes that raise OnDeviceStatus are recorded; connecting the T4001 adds no
            // entry, as the expected list shows.
            bus.OnDeviceStatus += (wyBus, device, status) => statuses.Add(device.Name + ":" + status);
            bus.GetDevice("A1001").Connect();
            bus.GetDevice("A1001").Disconnect();
            bus.GetDevice("C5001").Connect();
            bus.GetDevice("L3001").Connect();
            bus.GetDevice("T4001").Connect();
            Assert.Equal(new[] { "A1001:Connected", "A1001:Disconnected", "C5001:Connected", "L3001:Connected" }, statuses);
        }

        [Fact]
        public void ReportsTriggerKeys()
        {
            WyBus bus = TestBus.Open();
            List<string> keys = new List<string>();
            bus.OnKeyPressed += (wyBus, keyType, keyValue) => keys.Add(keyType + ":" + keyValue);
            // The simulated trigger raises OnKeyPressed once, with key type Trigger and value 1.
            bus.TestSimulateTrigger();
            Assert.Equal(new[] { "Trigger:1" }, keys);
        }
    }
}
