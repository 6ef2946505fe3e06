/*
 * Wraps data from a WyBus connection in managed types: read-only sample and calibration records,
 * port descriptors, a packed firmware version, and a device hierarchy. Most device members forward
 * their reads and writes to the shared WyBus object held in _wyBus. Offset, temperature, angle and
 * power-state members make a fresh bus call on each access instead of returning a stored value.
 * WyBusDevice holds identity fields and generic operations, and WyBusMeasuringDevice adds angle,
 * temperature, offset, EEPROM and gate-time access. The leaf classes choose a measuring channel or
 * change a few flags and overrides.
 */
namespace Calsaria.WyBus;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

/// <summary>
/// A measurement sample with no setters; the constructor that fills it is internal, so outside code
/// only reads what the bus layer produced.
/// </summary>
public class WyBusValue {
    private uint _sequenceNumber;
    private double _value;
    private DateTime _timeStamp;
    /// <summary>
    /// Each flag property below tests this one status for equality with a single WyBusValueStatus
    /// member. isValid is true only for EStatusOk, so any other status, including the low-battery
    /// one, makes it false while Value is still returned unchanged.
    /// </summary>
    private WyBusValueStatus _status;

    public uint SequenceNumber {
        get {
            return _sequenceNumber;
        }
    }

    public double Value {
        get {
            return _value;
        }
    }

    public DateTime TimeStamp {
        get {
            return _timeStamp;
        }
    }

    public bool isValid {
        // MarshalAs U1 makes the bool cross an interop boundary as a single byte; the same
        // attribute recurs on the boolean members below.
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            return _status == WyBusValueStatus.EStatusOk;
        }
    }

    public bool Overrange {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            return _status == WyBusValueStatus.EStatusOverrange;
        }
    }

    public bool Underrange {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            return _status == WyBusValueStatus.EStatusUnderrange;
        }
    }

    public bool BatLow {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            return _status == WyBusValueStatus.EStatusLowBat;
        }
    }

    public bool InvalidRelOffset {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            return _status == WyBusValueStatus.EStatusWrongRelOffset;
        }
    }

    public bool InvalidAbsOffset {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            return _status == WyBusValueStatus.EStatusWrongAbsOffset;
        }
    }

    /// <summary>
    /// The time stamp arrives boxed as ValueType and is unboxed to DateTime. Anything other than a
    /// boxed DateTime throws InvalidCastException, and null throws NullReferenceException.
    /// </summary>
    internal WyBusValue(uint sequenceNumber,double value, ValueType timeStamp, WyBusValueStatus status) {
        _sequenceNumber = sequenceNumber;
        _value = value;
        _timeStamp = (DateTime)timeStamp;
        _status = status;
    }

    /// <summary>
    /// Leaves every field at its default: sequence number 0, value 0.0, DateTime.MinValue as the
    /// time stamp, and the enum's zero value as status.
    /// </summary>
    internal WyBusValue() {
    }
}

/// <summary>
/// One raw calibration sample holding a temperature count and two double values F1 and F2,
/// read-only after construction.
/// </summary>
public class WyBusRawCalibRecord {
    private uint _sequenceNumber;
    private ushort _temperature;
    private double _f1;
    private double _f2;
    private DateTime _timeStamp;

    /// <summary>
    /// Public, unlike WyBusValue's constructor; the time stamp is unboxed the same way, so it must
    /// be a boxed DateTime.
    /// </summary>
    public WyBusRawCalibRecord(uint sequenceNumber,ushort temperature,double f1,double f2,ValueType timeStamp) {
        _sequenceNumber = sequenceNumber;
        _temperature = temperature;
        _f1 = f1;
        _f2 = f2;
        _timeStamp = (DateTime)timeStamp;
    }

    public uint SequenceNumber {
        get {
            return _sequenceNumber;
        }
    }

    public ushort Temperature {
        get {
            return _temperature;
        }
    }

    public double F1 {
        get {
            return _f1;
        }
    }

    public double F2 {
        get {
            return _f2;
        }
    }

    public DateTime TimeStamp {
        get {
            return _timeStamp;
        }
    }
}

/// <summary>
/// Describes one port known to the WyBus object: its id and URL, display text, and the port type
/// that also selects the icon. Two instances are equal when they have the same runtime type and
/// their URLs match ignoring case.
/// </summary>
public class WyBusInterface {
    protected WyBus _wyBus;
    protected ulong _portId;
    protected string _url;
    protected string _name;
    protected string _typeName;
    protected string _description;
    protected string _comportName;
    protected WyBusSerialPortType _portType;

    public ulong PortId {
        get {
            return _portId;
        }
    }

    public string URL {
        get {
            return _url;
        }
    }

    public string Name {
        get {
            return _name;
        }
    }

    public string LongName {
        get {
            // Description comes first with one space between, so description "USB" and name "COM3"
            // give "USB COM3". A null part formats as empty, so a missing description leaves a
            // leading space.
            string text = string.Format("{0} {1}", _description, _name);
            // GC.KeepAlive(this) keeps the object reachable until the string is built; the same
            // call follows most computed members in this file.
            GC.KeepAlive(this);
            return text;
        }
    }

    public string ComportName {
        get {
            return _comportName;
        }
    }

    public string TypeName {
        get {
            return _typeName;
        }
    }

    public string Description {
        get {
            return _description;
        }
    }

    public WyBusSerialPortType PortType {
        get {
            return _portType;
        }
    }

    /// <summary>
    /// The type name is the port type's name; the comport name is the port's name.
    /// </summary>
    internal WyBusInterface(WyBus wyBus, ulong portId, string url, string name, string description, WyBusSerialPortType portType) {
        _wyBus = wyBus;
        _portId = portId;
        _url = url;
        _name = name;
        // Enum ToString gives the member name, or the number itself for a value with no named
        // member.
        _typeName = portType.ToString();
        _description = description;
        _comportName = name;
        _portType = portType;
    }

    public bool IsCalsariaPort {
        [return: MarshalAs(UnmanagedType.U1)]
        get {
            // Forwards to IsCalsariaInterface, so the answer comes from the bus and not from
            // PortType.
            return IsCalsariaInterface();
        }
    }

    public Bitmap Icon {
        get {
            return GetIcon();
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public bool IsCalsariaInterface() {
        // Decided by the WyBus object from _url alone; the port type is not consulted.
        bool flag = _wyBus.IsCalsariaInterface(_url);
        GC.KeepAlive(this);
        return flag;
    }

    public Bitmap GetIcon() {
        // A new ResourceManager is created on every call and reads the "WyBusCLR.Resource"
        // resources of the executing assembly. Each lookup is cast to Bitmap, so a missing name
        // yields null and a resource of another type throws InvalidCastException.
        ResourceManager resourceManager = new ResourceManager("WyBusCLR.Resource", Assembly.GetExecutingAssembly());
        switch (_portType) {
        // Unspecified and CalsariaConnectMngmnt break out of the switch and fall through to the
        // serial icon below, as do values not listed.
        case WyBusSerialPortType.Unspecified:
            break;
        // Rs485 names the serial image explicitly, which is the same image the fallthrough at the
        // end returns.
        case WyBusSerialPortType.Rs485:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.serial");
            GC.KeepAlive(this);
            return bitmap;
        }
        // USB adapters and UsbDetected ports share the "interface.usb" image.
        case WyBusSerialPortType.Rs485USB:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.usb");
            GC.KeepAlive(this);
            return bitmap;
        }
        // All three Calsaria USB variants share one image.
        case WyBusSerialPortType.Rs485USBCalsaria:
        case WyBusSerialPortType.Rs485USBCalsariaWhite:
        case WyBusSerialPortType.Rs485USBCalsariaDc:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.calsaria");
            GC.KeepAlive(this);
            return bitmap;
        }
        // Bluetooth SPP ports and CalsariaConnectMini share the Bluetooth image.
        case WyBusSerialPortType.BluetoothSPP:
        case WyBusSerialPortType.CalsariaConnectMini:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.bluetooth");
            GC.KeepAlive(this);
            return bitmap;
        }
        case WyBusSerialPortType.MoxaNport:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.nport");
            GC.KeepAlive(this);
            return bitmap;
        }
        case WyBusSerialPortType.CalsariaConnectMngmnt:
            break;
        case WyBusSerialPortType.CalsariaConnectWyBus:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.wylerconnectwired");
            GC.KeepAlive(this);
            return bitmap;
        }
        case WyBusSerialPortType.CalsariaConnectRs232:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.wylerconnectwiredLm2000");
            GC.KeepAlive(this);
            return bitmap;
        }
        case WyBusSerialPortType.CalsariaConnectBt:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.wylerconnectbt");
            GC.KeepAlive(this);
            return bitmap;
        }
        case WyBusSerialPortType.UsbDetected:
        {
            Bitmap bitmap = (Bitmap)resourceManager.GetObject("interface.usb");
            GC.KeepAlive(this);
            return bitmap;
        }
        }
        // Reached for Unspecified, CalsariaConnectMngmnt and any value without a case of its own,
        // so every port type gets the serial image at least.
        Bitmap defaultIcon = (Bitmap)resourceManager.GetObject("interface.serial");
        GC.KeepAlive(this);
        return defaultIcon;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public override bool Equals(object o) {
        // Requires the exact same runtime type, so a subclass instance never equals a plain
        // WyBusInterface with the same URL. The URL match is culture-invariant and ignores case,
        // so "COM3" equals "com3".
        if (o != null && o.GetType() == GetType()) {
            bool flag = ((WyBusInterface)o)._url.Equals(_url, StringComparison.InvariantCultureIgnoreCase);
            GC.KeepAlive(this);
            return flag;
        }
        GC.KeepAlive(this);
        return false;
    }

    public override string ToString() {
        // Produces text such as "<url>: type: Rs485", with the enum name stored by the
        // constructor.
        string text = string.Format("{0}: type: {1}", _url, _typeName);
        GC.KeepAlive(this);
        return text;
    }
}

/// <summary>
/// Holds a firmware version packed into one number, with the major in bits 24 and up and the minor
/// in bits 8-15, plus an alpha flag. Ordering uses that number, so any higher major beats any
/// higher minor.
/// </summary>
public class CWyBusVersion
{
	internal CWyBusVersion(ulong value)
	{
		this.m_isAlphaRelease = false;
		// The top bit marks a value that is already packed. Its low 32 bits are kept as they are,
		// and the release counts as alpha when bits 24-31 equal 0x46.
		if ((value & 0x8000000000000000UL) != 0UL)
		{
			this.m_isAlphaRelease = (value & 0xFF000000UL) == 0x46000000UL;
			this.m_ver = value & uint.MaxValue;
			return;
		}
		// Otherwise the value is a plain decimal whose hundreds give the major and whose remainder
		// gives the minor. For 312: major 3, minor 12, so m_ver = 12*256 | 3<<24 = 0x03000C00,
		// which prints as "3.12".
		ulong major = value / 100UL;
		// Major 9 is stored as 70, so decimal 905 becomes 0x46000500 and prints "70.05". That is
		// the same top byte the packed branch tests for alpha, yet this branch leaves
		// m_isAlphaRelease false.
		ulong packedMajor = major == 9UL ? 70UL : major;
		this.m_ver = (value - major * 100UL) * 256UL | packedMajor << 24;
	}
	public ulong Number
	{
		get
		{
			return this.m_ver;
		}
	}
	public string VersionString
	{
		get
		{
			return this.ToString();
		}
	}
	public bool IsAlphaRelease
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.m_isAlphaRelease;
		}
	}
	/// <summary>
	/// With alphaVersionsAllowed set, this is a plain numeric comparison whatever the flags.
	/// Without it, the alpha flags decide first and numbers matter only between two releases. other
	/// must be non-null, because every path reads its fields.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public bool IsNewerThan(CWyBusVersion other, [MarshalAs(UnmanagedType.U1)] bool alphaVersionsAllowed)
	{
		if (this.m_isAlphaRelease)
		{
			if (alphaVersionsAllowed)
			{
				bool result = this.m_ver > other.m_ver;
				GC.KeepAlive(this);
				return result;
			}
			// Two alpha versions cannot be ordered when alphas are disallowed, so this throws
			// WyBusException with EInvalidCompareString instead of returning a result.
			if (other.m_isAlphaRelease)
			{
				throw new WyBusException(null, wyBusLib.EError.EInvalidCompareString);
			}
			// An alpha version is never newer than a release when alphas are disallowed, even with
			// a higher number.
			return false;
		}
		else
		{
			if (alphaVersionsAllowed)
			{
				bool result2 = this.m_ver > other.m_ver;
				GC.KeepAlive(this);
				return result2;
			}
			if (other.m_isAlphaRelease)
			{
				// A release always counts as newer than an alpha when alphas are disallowed, even
				// with a lower number: 3.12 beats an alpha 70.01.
				return true;
			}
			// Strict greater-than, so two equal versions each report false against the other.
			bool result3 = this.m_ver > other.m_ver;
			GC.KeepAlive(this);
			return result3;
		}
	}
	/// <summary>
	/// Compares only the packed number and ignores the alpha flag. Both operands must be non-null:
	/// v == null reads b.m_ver and throws NullReferenceException.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool operator ==(CWyBusVersion a, CWyBusVersion b)
	{
		return a.m_ver == b.m_ver;
	}
	public static bool operator !=(CWyBusVersion a, CWyBusVersion b)
	{
		return !(a == b);
	}
	/// <summary>
	/// The major version from bits 24 and up, then the minor from bits 8-15 as two digits, so a
	/// decimal 312 reads 3.12.
	/// </summary>
	public override string ToString()
	{
		// The minor is zero-padded to two digits, so 0x03000500 prints "3.05". Packed alpha values
		// print their top byte as the major, for example 70.
		return string.Format("{0}.{1:D2}", this.m_ver >> 24, (this.m_ver >> 8) & 0xFFUL);
	}
	/// <summary>
	/// Packed version: major from bit 24 up, minor in bits 8-15.
	/// </summary>
	private ulong m_ver;
	private bool m_isAlphaRelease;
}

public abstract partial class WyBusDevice
{
	/// <summary>
	/// The parent is stored only as a serial number and is resolved through the bus on every call.
	/// The result is whatever device the bus returns for that serial at that moment.
	/// </summary>
	private WyBusDevice GetParentDevice()
	{
		WyBusDevice device = this._wyBus.GetDevice(this._parentDevice);
		GC.KeepAlive(this);
		return device;
	}
	/// <summary>
	/// Only records the serial number; no lookup happens until ParentDevice is read.
	/// </summary>
	internal void SetParentDevice(string serialNr)
	{
		this._parentDevice = serialNr;
	}
	/// <summary>
	/// Names are matched exactly and case-sensitively; unknown names and null give Unknown. Both
	/// calsariaCONNECT names map to the same channel type.
	/// </summary>
	public static WyBusChannelType getDeviceTypeFromTypeName(string name)
	{
		// Similar names are separate entries here: "BlueLEVEL", "BlueLEVEL II" and "BlueLEVEL-2D"
		// each yield their own type, and a near match such as "BlueLEVEL " with a trailing space
		// stays Unknown.
		WyBusChannelType result = WyBusChannelType.Unknown;
		if (name == "BlueCLINO")
		{
			result = WyBusChannelType.BlueClino;
		}
		else if (name == "BlueLEVEL")
		{
			result = WyBusChannelType.BlueLevel;
		}
		else if (name == "BlueLEVEL II")
		{
			result = WyBusChannelType.BlueLevel_II;
		}
		else if (name == "BlueLEVEL-2D")
		{
			result = WyBusChannelType.BlueLevel2D;
		}
		else if (name == "BlueMeter")
		{
			result = WyBusChannelType.BlueMeter;
		}
		else if (name == "BlueMeterSigma")
		{
			result = WyBusChannelType.BlueMeterSigma;
		}
		else if (name == "BlueTC")
		{
			result = WyBusChannelType.BlueTc;
		}
		else if (name == "NivelSwissD")
		{
			result = WyBusChannelType.NivelSwissD;
		}
		else if (name == "CalsariaClino3D")
		{
			result = WyBusChannelType.CalsariaClino3D;
		}
		else if (name == "LevelmaticC")
		{
			result = WyBusChannelType.LevelmaticC;
		}
		else if (name == "ClinotronicPlus")
		{
			result = WyBusChannelType.ClinotronicPlus;
		}
		else if (name == "Cubetronic")
		{
			result = WyBusChannelType.Cubetronic;
		}
		else if (name == "MINILEVEL NT")
		{
			result = WyBusChannelType.MinilevelNt;
		}
		else if (name == "Zeromatic21")
		{
			result = WyBusChannelType.Zeromatic21;
		}
		else if (name == "Zeromatic22")
		{
			result = WyBusChannelType.Zeromatic22;
		}
		else if (name == "Zerotronic 3")
		{
			result = WyBusChannelType.Zerotronic3;
		}
		else if (name == "Zerotronic C")
		{
			result = WyBusChannelType.ZerotronicC;
		}
		else if (name == "Clinotronic S")
		{
			result = WyBusChannelType.ClinotronicS;
		}
		else if (name == "calsariaCONNECT")
		{
			result = WyBusChannelType.calsariaConnect;
		}
		else if (name == "calsariaCONNECT cable")
		{
			result = WyBusChannelType.calsariaConnect;
		}
		else if (name == "calsariaLEVEL")
		{
			result = WyBusChannelType.calsariaLevel;
		}
		else if (name == "calsariaLEVEL Frame")
		{
			result = WyBusChannelType.calsariaLevelFrame;
		}
		else if (name == "calsariaCLINO")
		{
			result = WyBusChannelType.calsariaClino;
		}
		else if (name == "calsariaCLINO Frame")
		{
			result = WyBusChannelType.calsariaClinoFrame;
		}
		else if (name == "Clino2000")
		{
			result = WyBusChannelType.Clino2000;
		}
		else if (name == "LevelMETER2000")
		{
			result = WyBusChannelType.Levemeter2000;
		}
		else if (name == "MultiTC")
		{
			result = WyBusChannelType.MultiTc;
		}
		return result;
	}
	public string URL
	{
		get
		{
			return this._url;
		}
	}
	public string DeviceTypeName
	{
		get
		{
			return this._deviceTypeName;
		}
	}
	public byte Address
	{
		get
		{
			return this._address;
		}
	}
	public byte SubAddress
	{
		get
		{
			return this._subAddress;
		}
	}
	public WyBusInterface Interface
	{
		get
		{
			return this._interface;
		}
	}
	/// <summary>
	/// Each read performs a bus lookup through GetParentDevice.
	/// </summary>
	public WyBusDevice ParentDevice
	{
		get
		{
			return this.GetParentDevice();
		}
	}
	public string SerialNumber
	{
		get
		{
			return this._serialNumber;
		}
	}
	public string Name
	{
		get
		{
			return this._name;
		}
	}
	public WyBusChannelType ChannelType
	{
		get
		{
			return this._channelType;
		}
	}
	public int DeviceId
	{
		get
		{
			return this._deviceId;
		}
	}
	public WyBusCalibratioStatus CalibrationStatus
	{
		get
		{
			return this._calibrationStatus;
		}
	}
	public WyBusDeviceStatus DeviceStatus
	{
		get
		{
			return this._deviceStatus;
		}
	}
	public string SubDevicePostfix
	{
		get
		{
			return this._subDevicePostfix;
		}
	}
	public CWyBusVersion Firmware
	{
		get
		{
			return this._firmware;
		}
	}
	public string Version
	{
		get
		{
			// Relies on _firmware being set; a null firmware makes this throw
			// NullReferenceException.
			string result = this._firmware.ToString();
			GC.KeepAlive(this);
			return result;
		}
	}
	public string HardwareRevision
	{
		get
		{
			return this._hardwareRevision;
		}
	}
	/// <summary>
	/// Returns the list itself, not a copy, so a caller that changes it also changes what Supports
	/// reports.
	/// </summary>
	public List<WyBusDeviceFeature> DeviceFeatures
	{
		get
		{
			return this._deviceFeatures;
		}
	}
	public int MinGateTime
	{
		get
		{
			return this._minGateTime;
		}
	}
	public int MaxGateTime
	{
		get
		{
			return this._maxGateTime;
		}
	}
	public int BaseLength
	{
		get
		{
			return this._baseLength;
		}
	}
	public bool IsDisplayDevice
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this._isDisplayDevice;
		}
	}
	public bool IsProxyDevice
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this._isProxyDevice;
		}
	}
	/// <summary>
	/// The base class reports false for all three capability flags. WyBusMeasuringDevice overrides
	/// them to true, and WyBusDeviceZeromatic narrows HasAbsoluteOffset back to false.
	/// </summary>
	public virtual bool IsMeasuringDevice
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return false;
		}
	}
	public virtual bool IsInclinationDevice
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return false;
		}
	}
	public virtual bool HasAbsoluteOffset
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return false;
		}
	}
	/// <summary>
	/// The bus addresses the device by its URL. MultiTC and CalsariaConnectMini override this and
	/// Disconnect with empty bodies.
	/// </summary>
	public virtual void Connect()
	{
		this._wyBus.connectDevice(this._url);
		GC.KeepAlive(this);
	}
	public virtual void Disconnect()
	{
		this._wyBus.disconnectDevice(this._url);
		GC.KeepAlive(this);
	}
	public override string ToString()
	{
		string result = string.Format("{0}: Name: {1}, url: {2}", this._deviceTypeName, this._name, this._url);
		GC.KeepAlive(this);
		return result;
	}
	public Bitmap Icon
	{
		get
		{
			return this.GetIcon();
		}
	}
	/// <summary>
	/// The icon comes from the static WyBus.GetDeviceIcon, keyed only by the name passed in.
	/// </summary>
	public Bitmap GetIcon(string name)
	{
		Bitmap deviceIcon = WyBus.GetDeviceIcon(name);
		GC.KeepAlive(this);
		return deviceIcon;
	}
	public virtual Bitmap GetIcon()
	{
		// The name is "img_" followed by the device type name, for example "img_BlueLEVEL".
		Bitmap icon = this.GetIcon("img_" + this._deviceTypeName);
		GC.KeepAlive(this);
		return icon;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public override bool Equals(object o)
	{
		// Needs the same runtime type and an ordinal, case-sensitive match of _name; URL, serial
		// number and address are not compared. A null _name on this side throws
		// NullReferenceException.
		if (o != null && o.GetType() == base.GetType())
		{
			bool result = this._name.Equals(((WyBusDevice)o)._name);
			GC.KeepAlive(this);
			return result;
		}
		GC.KeepAlive(this);
		return false;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool Supports(WyBusDeviceFeature feature)
	{
		// A linear search through the feature list, using the enum's equality.
		bool result = this._deviceFeatures.Contains(feature);
		GC.KeepAlive(this);
		return result;
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool CheckFirmware(CWyBusFirmware firmware)
	{
		// The bus decides whether this firmware fits the device.
		return this._wyBus.checkDeviceAcceptFirmware(this, firmware);
	}
	protected WyBus _wyBus;
	protected WyBusInterface _interface;
	protected string _url;
	protected string _name;
	protected WyBusChannelType _channelType;
	protected int _deviceId;
	protected string _serialNumber;
	protected string _deviceTypeName;
	protected byte _address;
	protected byte _subAddress;
	protected string _parentDevice;
	protected WyBusCalibratioStatus _calibrationStatus;
	protected WyBusDeviceStatus _deviceStatus;
	protected CWyBusVersion _firmware;
	protected string _hardwareRevision;
	protected bool _isDisplayDevice;
	protected bool _isProxyDevice;
	protected string _subDevicePostfix;
	protected List<WyBusDeviceFeature> _deviceFeatures;
	protected int _minGateTime;
	protected int _maxGateTime;
	protected int _baseLength;
}

/// <summary>
/// A device with an inclination reading whose three capability flags report true. Readings,
/// offsets, EEPROM access, gate time and restart are forwarded to the bus with this device as the
/// target.
/// </summary>
public class WyBusMeasuringDevice : WyBusDevice
{
	protected string _measuringChannel;
	/// <summary>
	/// The channel name is stored next to the base fields; every leaf constructor below passes
	/// MeasuringChannelX.
	/// </summary>
	internal unsafe WyBusMeasuringDevice(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo, string measuringChannel) : base(wyBus, pDeviceInfo)
	{
		this._measuringChannel = measuringChannel;
	}
	/// <summary>
	/// Each get and set is a bus call through the Read/Write methods below, so two reads can
	/// differ, and a set is not read back.
	/// </summary>
	public double RelativeZeroOffset
	{
		get
		{
			return this.ReadRelativeZeroOffset();
		}
		set
		{
			this.WriteRelativeZeroOffset(value);
		}
	}
	public double AbsoluteZeroOffset
	{
		get
		{
			return this.ReadAbsoluteZeroOffset();
		}
		set
		{
			this.WriteAbsoluteZeroOffset(value);
		}
	}
	/// <summary>
	/// Like the offsets, every access goes to the bus through ReadOffsetMode or WriteOffsetMode.
	/// </summary>
	public OffsetMode OffsetMode
	{
		get
		{
			return this.ReadOffsetMode();
		}
		set
		{
			this.WriteOffsetMode(value);
		}
	}
	public override bool IsMeasuringDevice
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return true;
		}
	}
	public override bool IsInclinationDevice
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return true;
		}
	}
	public override bool HasAbsoluteOffset
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return true;
		}
	}
	public List<WyBusValue> GetSampledAngles(ValueType from, ValueType to)
	{
		return this._wyBus.GetSampledAngles(this, from, to);
	}
	/// <summary>
	/// Open-ended up to DateTime.MaxValue; the DateTime is boxed to ValueType to reach the
	/// two-argument overload.
	/// </summary>
	public List<WyBusValue> GetSampledAngles(ValueType from)
	{
		return this.GetSampledAngles(from, DateTime.MaxValue);
	}
	/// <summary>
	/// Requests the widest range DateTime allows, from MinValue to MaxValue.
	/// </summary>
	public List<WyBusValue> GetSampledAngles()
	{
		return this.GetSampledAngles(DateTime.MinValue, DateTime.MaxValue);
	}
	/// <summary>
	/// Uses a separate bus call rather than a time range.
	/// </summary>
	public List<WyBusValue> GetSampledAnglesNewest()
	{
		return this._wyBus.GetSampledAnglesNewest(this);
	}
	public List<WyBusValue> GetSampledTemperatures(ValueType from, ValueType to)
	{
		return this._wyBus.GetSampledTemperature(this, from, to);
	}
	public List<WyBusValue> GetSampledTemperatures(ValueType from)
	{
		return this.GetSampledTemperatures(from, DateTime.MaxValue);
	}
	public List<WyBusValue> GetSampledTemperatures()
	{
		return this.GetSampledTemperatures(DateTime.MinValue, DateTime.MaxValue);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public OffsetMode ReadOffsetMode()
	{
		return this._wyBus.ReadOffsetMode(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void WriteOffsetMode(OffsetMode offsetMode)
	{
		this._wyBus.WriteOffsetMode(this, offsetMode);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void WriteAbsoluteZeroOffset(double offset)
	{
		this._wyBus.WriteAbsoluteZeroOffset(this, offset);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public double ReadAbsoluteZeroOffset()
	{
		return this._wyBus.ReadAbsoluteZeroOffset(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void WriteRelativeZeroOffset(double offset)
	{
		this._wyBus.WriteRelativeZeroOffset(this, offset);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public double ReadRelativeZeroOffset()
	{
		return this._wyBus.ReadRelativeZeroOffset(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public List<WyBusRawCalibRecord> GetRawCalibRecord()
	{
		// Always requests the full DateTime range; no narrower overload exists here.
		return this._wyBus.GetRawCalibRecord(this,DateTime.MinValue,DateTime.MaxValue);
	}
	/// <summary>
	/// Returns nothing, unlike ReadTemperature, which returns the value it reads.
	/// </summary>
	public void ReadTemperatureAsync()
	{
		this._wyBus.ReadTemperatureAsync(this);
	}
	public double ReadTemperature()
	{
		return this._wyBus.ReadTemperature(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public uint ReadTemperatureCount()
	{
		return this._wyBus.ReadTemperatureCount(this);
	}
	public WyBusValue ReadAngle()
	{
		return this._wyBus.ReadAngle(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public double ReadRawAngle()
	{
		return this._wyBus.ReadRawAngle(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public double ReadTemperatureCoefficient()
	{
		return this._wyBus.ReadTemperatureCoefficient(this);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void WriteTemperatureCoefficient(double coefficient)
	{
		this._wyBus.WriteTemperatureCoefficient(this, coefficient);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void WriteEepromData(int address, params byte[] data)
	{
		// The int address is narrowed to ushort, keeping only the low 16 bits in the default
		// unchecked context: 65536 becomes 0 and -1 becomes 65535. The params array lets callers
		// list bytes directly.
		this._wyBus.WriteEepromData(this, (ushort)address, data);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public byte[] ReadEepromData(int address, int size)
	{
		// Address and size are narrowed the same way, so a size of 65536 becomes 0.
		return this._wyBus.ReadEepromData(this, (ushort)address, (ushort)size);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void WriteGateTime(int gateTime)
	{
		this._wyBus.WriteGateTime(this, gateTime);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void Restart([MarshalAs(UnmanagedType.U1)] bool bootloader)
	{
		// The bootloader flag is passed unchanged to the bus.
		this._wyBus.Restart(this, bootloader);
	}
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public void TestLoadDataFile(string fileName)
	{
		// Passes the file name to the bus's TestSetDataFile.
		this._wyBus.TestSetDataFile(this, fileName);
	}
	public override Bitmap GetIcon()
	{
		string name = "img_" + this._deviceTypeName;
		// Only calsariaLevelFrame devices get a length suffix. Base length 200 gives
		// "img_<type>200", 160 gives "img_<type>160", and any other length keeps the plain name.
		if (this._channelType == WyBusChannelType.calsariaLevelFrame)
		{
			int baseLength = this._baseLength;
			if (baseLength == 200)
			{
				name = string.Concat(name, "200");
			}
			else if (baseLength == 160)
			{
				name = string.Concat(name, "160");
			}
		}
		GC.KeepAlive(this);
		return this.GetIcon(name);
	}
	/// <summary>
	/// Public static fields read at construction time: each leaf constructor below passes whatever
	/// MeasuringChannelX holds at that moment.
	/// </summary>
	public static string MeasuringChannelX = "x";
	public static string MeasuringChannelY = "y";
	public static string MeasuringChannelZ = "z";
}

/// <summary>
/// Uses the X channel and inherits all measuring behaviour unchanged.
/// </summary>
public class WyBusDeviceBlueLEVEL : WyBusMeasuringDevice
{
	internal unsafe WyBusDeviceBlueLEVEL(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelX)
	{
	}
}

public class WyBusDeviceZeromatic : WyBusMeasuringDevice
{
	internal unsafe WyBusDeviceZeromatic(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelX)
	{
	}
	/// <summary>
	/// Reports no absolute offset. The inherited AbsoluteZeroOffset property still exists and still
	/// calls the bus, so this flag is what callers can test.
	/// </summary>
	public override bool HasAbsoluteOffset
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return false;
		}
	}
}

public class WyBusDeviceBlueMeterSigma : WyBusMeasuringDevice
{
	internal unsafe WyBusDeviceBlueMeterSigma(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelX)
	{
	}
	/// <summary>
	/// Sets the mode for this device together with the listed devices in one bus call; calling it
	/// with no devices hands the bus an empty array.
	/// </summary>
	public void SetMeasuringMode(WyBusDeviceMeasuringMode mode, params WyBusDevice[] devices)
	{
		this._wyBus.SetMeasuringMode(this, mode, devices);
	}
}

public class WyBusDeviceBlueMeter : WyBusMeasuringDevice
{
	internal unsafe WyBusDeviceBlueMeter(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo, WyBusMeasuringDevice.MeasuringChannelX)
	{
	}
	/// <summary>
	/// Same as the BlueMeterSigma method; the two classes otherwise differ only in type.
	/// </summary>
	public void SetMeasuringMode(WyBusDeviceMeasuringMode mode, params WyBusDevice[] devices)
	{
		this._wyBus.SetMeasuringMode(this, mode, devices);
	}
}

/// <summary>
/// Not a measuring device: a switch box whose power state is read and written on the bus.
/// </summary>
public class WyBusDeviceMultiTC : WyBusDevice
{
	internal unsafe WyBusDeviceMultiTC(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo)
	{
	}
	/// <summary>
	/// Every get and set is a bus call, so no power state is kept locally.
	/// </summary>
	public bool PowerState
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.GetSwitchBoxPowerState();
		}
		[param: MarshalAs(UnmanagedType.U1)]
		set
		{
			this.SetSwitchBoxPowerState(value);
		}
	}
	/// <summary>
	/// Left empty, so Connect and Disconnect never reach the bus for this type.
	/// </summary>
	public override void Connect()
	{
	}
	public override void Disconnect()
	{
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool GetSwitchBoxPowerState()
	{
		return this._wyBus.GetSwitchBoxPowerState(this);
	}
	public void SetSwitchBoxPowerState([MarshalAs(UnmanagedType.U1)] bool onOff)
	{
		this._wyBus.SetSwitchBoxPowerState(this, onOff);
	}
}

/// <summary>
/// Uses only base behaviour, so all capability flags stay false and no angle or temperature methods
/// exist.
/// </summary>
public class WyBusDeviceBlueTC : WyBusDevice
{
	internal unsafe WyBusDeviceBlueTC(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo)
	{
	}
}

/// <summary>
/// Connect and Disconnect do nothing, as for MultiTC.
/// </summary>
public class WyBusDeviceCalsariaConnectMini : WyBusDevice
{
	public override void Connect()
	{
	}
	public override void Disconnect()
	{
	}
	internal unsafe WyBusDeviceCalsariaConnectMini(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo)
	{
	}
}

public class WyBusDeviceLevelmeter2000 : WyBusDevice
{
	internal unsafe WyBusDeviceLevelmeter2000(WyBus wyBus, wyBusLib.TDeviceInfo* pDeviceInfo) : base(wyBus, pDeviceInfo)
	{
		// Set after the base constructor has run, so this type always reports IsDisplayDevice as
		// true.
		this._isDisplayDevice = true;
	}
}
