/*
 * Writes bus configuration text to uniquely named temp files and constructs a WyBus over them,
 * with an empty log file of its own for each bus. Because every Open call gets fresh files, tests
 * share no state through them. Scanned also calls ListDevices before returning the bus, and
 * WaitFor polls a condition.
 */
using System;
using System.IO;
using System.Threading;
using Calsaria.WyBus;

namespace WyBusCLR.Tests
{
    /// <summary>
    /// Opens a bus on an ini file of its own, logging to a file of its own.
    /// </summary>
    internal static class TestBus
    {
        /// <summary>
        /// The device at 8.1 gives L3001 as its parent, which is the serial of the device at 7.1.
        /// </summary>
        public const string Ini = @"
; two ports, nine devices
[interface rs485://com1]
name=COM1
type=Rs485USBCalsaria
description=USB adapter

[interface rs485://com2]
name=COM2
type=Rs485
description=Serial port

[device rs485://com1:3.1]
type=BlueLEVEL
serial=A1001
firmware=312
hardware=B
angle=0.5
temperature=21.5
tempcount=30512
f1=1520.25
f2=1498.75
mingatetime=1
maxgatetime=100

[device rs485://com1:3.2]
type=calsariaLEVEL Frame
serial=Z100
name=Z100-Y
firmware=205
baselength=200
postfix=-Y

[device rs485://com1:5.1]
type=BlueMeter
serial=M2001
protocol=Extended
firmware=205
hardware=A

[device rs485://com1:7.1]
type=LevelMETER2000
serial=L3001

[device rs485://com1:8.1]
type=BlueLEVEL
serial=A1002
parent=L3001
firmware=311
hardware=B
angle=0.25

[device rs485://com2:1.1]
type=MultiTC
serial=T4001

[device rs485://com2:2.1]
type=BlueTC
serial=C5001

[device rs485://com2:4.1]
type=calsariaCONNECT cable
serial=W6001

[device rs485://com2:9.1]
type=BlueMeterSigma
serial=S7001
name=Sigma
";

        public static string Write(string text)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a distinct
            // name; nothing here deletes these files.
            string path = Path.Combine(Path.GetTempPath(), "wybus-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, text);
            return path;
        }

        public static WyBus Open(out string logFile, string ini = Ini)
        {
            // The log file is created empty before the bus is constructed.
            logFile = Write("");
            return new WyBus(Write(ini), logFile, 0, 0, "test", WyBusLogLevel.Info, WyBusLogLevel.Info, PortDetectionType.All);
        }

        public static WyBus Open(string ini = Ini)
        {
            string logFile;
            return Open(out logFile, ini);
        }

        public static WyBus Scanned(out string logFile)
        {
            WyBus bus = Open(out logFile);
            bus.ListDevices();
            return bus;
        }

        public static WyBus Scanned()
        {
            string logFile;
            return Scanned(out logFile);
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Checks up to 500 times, 10 ms apart, for roughly 5 seconds in all; on timeout it
            // returns without error, so callers must assert the condition themselves.
            for (int wait = 0; wait < 500 && !condition(); wait++)
            {
                Thread.Sleep(10);
            }
        }
    }
}
