using System;
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("WyBusCLR")]
[assembly: AssemblyVersion("2.3.17.120")]

internal static partial class Module1
{
	/// <summary>
	/// Builds a new array holding each interface's URL in argument order; an empty argument list
	/// gives an empty array.
	/// </summary>
	internal static string[] GetInterfaceUrls(params Calsaria.WyBus.WyBusInterface[] ifaces)
	{
		int count = ifaces.Length;
		string[] urls = new string[count];
		for (int index = 0; index < count; index++)
		{
			urls[index] = ifaces[index].URL;
		}
		return urls;
	}

	/// <summary>
	/// Sorts by name length first, so "Dev9" (4 characters) comes before "Dev10" (5), and only
	/// compares the text when the lengths are equal.
	/// </summary>
	internal static int CompareDevicesByName(Calsaria.WyBus.WyBusMeasuringDevice first, Calsaria.WyBus.WyBusMeasuringDevice second)
	{
		string firstName = first.Name;
		string secondName = second.Name;
		int result = firstName.Length.CompareTo(secondName.Length);
		if (result != 0)
		{
			return result;
		}
		// Equal-length names use string.CompareTo, which compares by the current culture.
		return firstName.CompareTo(secondName);
	}

	internal static unsafe void RaiseProgressFromHandle(void* instance, int progress)
	{
		// Turns the raw pointer back into the GCHandle it was made from, whose Target is the bus
		// object.
		GCHandle handle = GCHandle.FromIntPtr(new IntPtr(instance));
		Calsaria.WyBus.WyBus bus = (Calsaria.WyBus.WyBus)handle.Target;
		// A null target skips the event instead of throwing.
		if (bus != null)
		{
			bus.RaiseOnProgressUpdateEvent(progress);
		}
	}

	// The callbacks below take the same pointer as RaiseProgressFromHandle and drop the report
	// when the bus has been collected.
	private static unsafe Calsaria.WyBus.WyBus BusFromHandle(void* instance)
	{
		// The cast throws if the handle's target is some type other than WyBus.
		return (Calsaria.WyBus.WyBus)GCHandle.FromIntPtr(new IntPtr(instance)).Target;
	}

	internal static unsafe void RaiseDeviceFoundFromHandle(void* instance, wyBusLib.TDeviceInfo* pDeviceInfo)
	{
		BusFromHandle(instance)?.RaiseOnDeviceFoundEvent(pDeviceInfo);
	}

	internal static unsafe void RaiseDeviceRemovedFromHandle(void* instance, string url)
	{
		Calsaria.WyBus.WyBus bus = BusFromHandle(instance);
		// The removed device is looked up by URL on the bus, and that device object is passed to
		// the event.
		bus?.RaiseOnDeviceRemovedEventCLR(bus.GetDevice(url));
	}

	internal static unsafe void RaiseNewValueFromHandle(void* instance, string deviceName, wyBusLib.EReadOption valueType, uint seqNr, double value, DateTime timeStamp, Calsaria.WyBus.WyBusValueStatus status)
	{
		BusFromHandle(instance)?.RaiseOnNewValueReceivedEvent(deviceName, valueType, seqNr, value, timeStamp, status);
	}

	internal static unsafe void RaiseDeviceStatusFromHandle(void* instance, string deviceName, Calsaria.WyBus.EWyBusDeviceStatus status)
	{
		BusFromHandle(instance)?.RaiseDeviceStatusEvent(deviceName, status);
	}

	internal static unsafe void RaiseKeyPressedFromHandle(void* instance, Calsaria.WyBus.WyBusKeyType keyType, string keyValue)
	{
		BusFromHandle(instance)?.RaiseOnKeyPressedEvent(keyType, keyValue);
	}
}
