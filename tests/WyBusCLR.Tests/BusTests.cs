/*
 * Checks the bus object's lifetime and diagnostics. It covers opening from an ini file, replacing
 * the configuration with loadIniFile, and how log levels and tracing decide what reaches the log
 * file. It also covers the error every call raises after deInitialize, rebuilding DefaultInstance
 * from the working directory's ini, and what dumpStatus and dumpRunningCommand write after a scan.
 */
using System;
using System.IO;
using Calsaria.WyBus;
using Xunit;

namespace WyBusCLR.Tests
{
    public class BusTests
    {
        [Fact]
        public void OpensReloadsAndClosesABus()
        {
            string logFile;
            WyBus bus = TestBus.Open(out logFile);
            Assert.Equal("2.3.17.120", bus.Version);
            Assert.Equal(2, bus.AvailableInterfaces.Count);

            // Loading a second ini replaces the configuration instead of adding to it, so only the
            // com9 interface from the new text is listed.
            bus.loadIniFile(TestBus.Write("[interface rs485://com9]\nname=COM9\ntype=Rs485\n"));
            Assert.Equal("rs485://com9", Assert.Single(bus.ListInterfaces()).URL);

            bus.SetLogLevel(WyBusLogLevel.Off, WyBusLogLevel.Off);
            bus.dumpStatus();
            Assert.Equal("", File.ReadAllText(logFile));
            // Trace output still reaches the log with both levels Off, and the argumentless
            // loadIniFile rereads the current ini and logs the read.
            bus.SetTrace(true);
            bus.loadIniFile();
            Assert.Contains("Debug: read", File.ReadAllText(logFile));

            bus.deInitialize();
            // After deInitialize every call fails with EInvalidHandle, yet Dispose may still be
            // called.
            WyBusException error = Assert.Throws<WyBusException>(() => bus.clearDeviceList());
            Assert.Equal((int)wyBusLib.EError.EInvalidHandle, error.ErrorCode);
            bus.Dispose();
        }

        [Fact]
        public void DefaultInstanceReadsTheIniInTheWorkingDirectory()
        {
            string directory = Path.GetDirectoryName(TestBus.Write(""));
            string previous = Environment.CurrentDirectory;
            try
            {
                File.WriteAllText(Path.Combine(directory, "wyBus.ini"), TestBus.Ini);
                Environment.CurrentDirectory = directory;
                // Setting null makes the next read of DefaultInstance build a new bus from
                // wyBus.ini in the current directory.
                WyBus.DefaultInstance = null;
                Assert.Equal(2, WyBus.DefaultInstance.AvailableInterfaces.Count);
                WyBus.DefaultInstance.Dispose();
            }
            finally
            {
                // The working directory belongs to the whole process, so it is restored even when
                // an assertion fails.
                Environment.CurrentDirectory = previous;
                File.Delete(Path.Combine(directory, "wyBus.ini"));
            }
            // A missing ini file gives a bus with no interfaces rather than an exception.
            Assert.Empty(new WyBus(Path.Combine(directory, "missing.ini"), "", 0, 0, "", WyBusLogLevel.Off, WyBusLogLevel.Off, PortDetectionType.All).ListInterfaces());
        }

        [Fact]
        public void HoldsNoLicence()
        {
            Assert.Empty(TestBus.Open().GetLicenses());
        }

        [Fact]
        public void DiagnosticsWriteTheBusStateToTheLog()
        {
            string logFile;
            WyBus bus = TestBus.Scanned(out logFile);
            bus.CancelDetectDeviceConnected();
            bus.dumpStatus();
            bus.dumpRunningCommand();
            string log = File.ReadAllText(logFile);
            Assert.Contains("interface rs485://com2: COM2, Rs485, Serial port", log);
            Assert.Contains("device rs485://com1:3.1: BlueLEVEL A1001, serial A1001, firmware 3.12, hardware B, found True", log);
            Assert.Contains("sampling off", log);
            Assert.Contains("running command: none", log);
        }
    }
}
