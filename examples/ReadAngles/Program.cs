// Opens a bus on the ini file given as the argument, lists its interfaces, scans for devices,
// reads each measuring device and samples their angles for about a second.
using System;
using System.Threading;
using Calsaria.WyBus;

internal static class Program
{
    private static void Main(string[] args)
    {
        using (WyBus bus = new WyBus(args.Length > 0 ? args[0] : "", "", 0, 0, "ReadAngles", WyBusLogLevel.Info, WyBusLogLevel.Info, PortDetectionType.All))
        {
            foreach (WyBusInterface wyBusInterface in bus.ListInterfaces())
            {
                Console.WriteLine("interface {0} ({1})", wyBusInterface, wyBusInterface.LongName);
            }
            foreach (WyBusDevice device in bus.ListDevices())
            {
                Console.WriteLine("{0}, version {1}", device, device.Version);
            }
            foreach (WyBusMeasuringDevice device in bus.AvailableMeasuringDevices)
            {
                Console.WriteLine("{0}: angle {1}, temperature {2}", device.Name, device.ReadAngle().Value, device.ReadTemperature());
            }
            bus.OnAngleReceived += (wyBus, device, value) => Console.WriteLine("{0} #{1}: {2}", device.Name, value.SequenceNumber, value.Value);
            bus.StartSampling(WyBusValueType.Angle, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(10), bus.AvailableMeasuringDevices.ToArray());
            Thread.Sleep(1000);
            bus.StopSampling();
        }
    }
}
