/*
 * Drives firmware updates and version comparisons. FirmwareOf builds a CWyBusFirmware from a
 * device's channel type, firmware version and hardware revision, so one found device can supply
 * the firmware for another. Update turns the callback-based firmwareUpdateAsync into a blocking
 * call that waits up to five seconds and returns the callback's code, with -1 meaning the callback
 * never ran. The tests cover an older device taking a newer one's firmware, a rejected update
 * across device types, and how versions print and rank, alpha releases included.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Calsaria.WyBus;
using Xunit;

namespace WyBusCLR.Tests
{
    public class FirmwareTests
    {
        private static CWyBusFirmware FirmwareOf(WyBusDevice device)
        {
            return new CWyBusFirmware { DeviceType = device.ChannelType, Version = device.Firmware, hwRevision = device.HardwareRevision };
        }

        private static int Update(WyBus bus, WyBusDevice device, CWyBusFirmware firmware)
        {
            int result = -1;
            ManualResetEvent done = new ManualResetEvent(false);
            bus.firmwareUpdateAsync(code => { result = code; done.Set(); }, device, firmware);
            Assert.True(done.WaitOne(5000));
            return result;
        }

        [Fact]
        public void UpdatesAnOlderDeviceWithTheFirmwareOfANewerOne()
        {
            string logFile;
            WyBus bus = TestBus.Scanned(out logFile);
            WyBusDevice newer = bus.GetDevice("A1001");
            WyBusDevice older = bus.GetDevice("A1002");
            Assert.True(newer.Firmware.IsNewerThan(older.Firmware, false));
            Assert.False(older.Firmware.IsNewerThan(newer.Firmware, false));
            CWyBusFirmware firmware = FirmwareOf(newer);
            // The older device accepts firmware of its own type with a newer version.
            Assert.True(older.CheckFirmware(firmware));

            List<int> progress = new List<int>();
            bus.OnProgressUpdate += value => progress.Add(value);
            // A successful update returns 0 and reports progress in steps of ten from 0 to 100.
            // The device then shows firmware 3.12, both in the status log and after the list is
            // cleared and rescanned.
            Assert.Equal(0, Update(bus, older, firmware));
            Assert.Equal(new[] { 0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 }, progress);
            Assert.False(bus.IsSearching);
            bus.dumpStatus();
            Assert.Contains("rs485://com1:8.1: BlueLEVEL A1002, serial A1002, firmware 3.12", File.ReadAllText(logFile));
            bus.clearDeviceList();
            bus.ListDevices();
            Assert.Equal("3.12", bus.GetDevice("A1002").Version);
        }

        [Fact]
        public void RefusesTheFirmwareOfAnotherType()
        {
            WyBus bus = TestBus.Scanned();
            CWyBusFirmware firmware = FirmwareOf(bus.GetDevice("M2001"));
            WyBusDevice device = bus.GetDevice("A1001");
            Assert.False(device.CheckFirmware(firmware));
            // Firmware of another device type fails CheckFirmware, and the update callback
            // receives EFirmwareRejected. Progress still ends at 100 and the search flag is
            // cleared.
            Assert.Equal((int)wyBusLib.EError.EFirmwareRejected, Update(bus, device, firmware));
            Assert.Equal(100, bus.Progress);
            Assert.False(bus.IsSearching);
        }

        [Fact]
        public void VersionsReadAsTextAndCompare()
        {
            WyBus bus = TestBus.Open(@"
[interface rs485://com1]
[device rs485://com1:1.1]
type=BlueLEVEL
serial=R312
firmware=312
[device rs485://com1:2.1]
type=BlueLEVEL
serial=R312B
firmware=312
[device rs485://com1:3.1]
type=BlueLEVEL
serial=R205
firmware=205
[device rs485://com1:4.1]
type=BlueLEVEL
serial=A1
firmware=9223372038029181184
[device rs485://com1:5.1]
type=BlueLEVEL
serial=A2
firmware=9223372038029181440
");
            // A firmware value of 312 reads as 3.12 and 205 as 2.05, the last two digits forming
            // the minor part.
            bus.ListDevices();
            CWyBusVersion release = bus.GetDevice("R312").Firmware, older = bus.GetDevice("R205").Firmware;
            CWyBusVersion alpha = bus.GetDevice("A1").Firmware, newerAlpha = bus.GetDevice("A2").Firmware;
            Assert.Equal("3.12", release.VersionString);
            Assert.Equal("2.05", older.ToString());
            Assert.True(newerAlpha.IsAlphaRelease);

            // Firmware descriptors compare by value: two devices with the same type, version and
            // revision give equal descriptors even though the objects differ.
            Assert.True(FirmwareOf(bus.GetDevice("R312")) == FirmwareOf(bus.GetDevice("R312B")));
            Assert.True(FirmwareOf(bus.GetDevice("R312")) != FirmwareOf(bus.GetDevice("R205")));

            // The second argument decides how alpha releases rank. With true, two alphas can be
            // compared and a release is not newer than an alpha. With false, comparing two alphas
            // throws, and a release ranks above an alpha.
            Assert.True(newerAlpha.IsNewerThan(alpha, true));
            Assert.Throws<WyBusException>(() => newerAlpha.IsNewerThan(alpha, false));
            Assert.False(alpha.IsNewerThan(older, false));
            Assert.False(release.IsNewerThan(alpha, true));
            Assert.True(older.IsNewerThan(alpha, false));
            Assert.True(release.IsNewerThan(older, false));
        }
    }
}
