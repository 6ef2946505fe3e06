// Stand-in for the types of the native driver library wyBusLib, which cannot be had here. It
// declares only what the library calls; the simulated bus in SimulatedBus.cs uses them.
using Calsaria.WyBus;

namespace wyBusLib
{
    [System.Flags]
    public enum EReadOption
    {
        Angle = 1,
        Temperature = 2,
        Frequency = 4
    }

    /// <summary>
    /// 0 is no error; every other value is the error code a WyBusException carries.
    /// </summary>
    public enum EError
    {
        ENoError = 0,
        EInvalidHandle,
        EDeviceNotFound,
        EOutOfRange,
        EBootloaderActive,
        EFileError,
        EFirmwareRejected,
        ECancelled,
        EInvalidCompareString
    }

    public enum ELogLevels
    {
        Off,
        Error,
        Warning,
        Info,
        Debug
    }

    public enum EPortDetectionType
    {
        All,
        Calsaria
    }

    public enum EPortFeature
    {
        PowerSupply,
        Termination
    }

    /// <summary>
    /// One device as the bus reports it; strings are null-terminated in fixed buffers.
    /// </summary>
    public unsafe struct TDeviceInfo
    {
        public fixed char url[64];
        public fixed char name[32];
        public fixed char serialNumber[32];
        public fixed char typeName[32];
        public fixed char parentSerialNumber[32];
        public fixed char hardwareRevision[16];
        public fixed char subDevicePostfix[16];
        public int deviceId;
        public byte address;
        public byte subAddress;
        public ulong firmware;
        public uint features;
        public WyBusCalibratioStatus calibrationStatus;
        public WyBusDeviceStatus deviceStatus;
        public bool isProxyDevice;
        public int minGateTime;
        public int maxGateTime;
        public int baseLength;
    }
}
