/*
 * Public enums of the bus API. WyBusLogLevel and PortDetectionType are cast straight to their
 * wyBusLib counterparts, and WyBusDeviceFeature gives bit positions in a device's feature mask.
 * For these three, member order carries meaning, and inserting a member shifts every value after
 * it. Names of WyBusSerialPortType are matched by prefix in WyBus.IsCalsariaInterface, so renaming
 * them changes which ports count.
 */
namespace Calsaria.WyBus
{
    public enum WyBusChannelType
    {
        Unknown,
        BlueClino,
        BlueLevel,
        BlueLevel_II,
        BlueLevel2D,
        BlueMeter,
        BlueMeterSigma,
        BlueTc,
        NivelSwissD,
        CalsariaClino3D,
        LevelmaticC,
        ClinotronicPlus,
        Cubetronic,
        MinilevelNt,
        Zeromatic21,
        Zeromatic22,
        Zerotronic3,
        ZerotronicC,
        ClinotronicS,
        calsariaConnect,
        calsariaLevel,
        calsariaLevelFrame,
        calsariaClino,
        calsariaClinoFrame,
        Clino2000,
        Levemeter2000,
        MultiTc
    }

    public enum WyBusProtocolType
    {
        Standard,
        Extended,
        BtBLE,
        BtLegacy,
        All
    }

    public enum WyBusSerialPortType
    {
        Unspecified,
        Rs485,
        Rs485USB,
        /// <summary>
        /// Names starting with Rs485USBCalsaria count as Calsaria interfaces in
        /// IsCalsariaInterface, so a new member with this prefix joins them.
        /// </summary>
        Rs485USBCalsaria,
        Rs485USBCalsariaWhite,
        Rs485USBCalsariaDc,
        BluetoothSPP,
        MoxaNport,
        UsbDetected,
        /// <summary>
        /// This and the next four names share the CalsariaConnect prefix, which also makes them
        /// Calsaria interfaces.
        /// </summary>
        CalsariaConnectMini,
        CalsariaConnectMngmnt,
        CalsariaConnectWyBus,
        CalsariaConnectRs232,
        CalsariaConnectBt
    }

    public enum WyBusValueStatus
    {
        EStatusOk,
        EStatusOverrange,
        EStatusUnderrange,
        EStatusLowBat,
        EStatusWrongRelOffset,
        EStatusWrongAbsOffset
    }

    /// <summary>
    /// As flags, the values combine: Angle | Temperature gives 3 for both.
    /// </summary>
    [System.Flags]
    public enum WyBusValueType
    {
        Angle = 1,
        Temperature = 2
    }

    /// <summary>
    /// The values are those of wyBusLib.ELogLevels, to which they are cast.
    /// </summary>
    public enum WyBusLogLevel
    {
        Off,
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// The values are those of wyBusLib.EPortDetectionType, to which they are cast.
    /// </summary>
    public enum PortDetectionType
    {
        All,
        Calsaria
    }

    public enum EWyBusDeviceStatus
    {
        Disconnected,
        Connected
    }

    public enum WyBusKeyType
    {
        Trigger
    }

    public enum WyBusCalibratioStatus
    {
        Unknown,
        Calibrated
    }

    public enum WyBusDeviceStatus
    {
        Unknown,
        Ok,
        Bootloader
    }

    /// <summary>
    /// A device reports its features as a bit mask, bit n standing for the value n.
    /// </summary>
    public enum WyBusDeviceFeature
    {
        /// <summary>
        /// Inclination is bit 0 (mask 1), and PowerSwitch is bit 4 (mask 16).
        /// </summary>
        Inclination,
        Temperature,
        FirmwareUpdate,
        MeasuringMode,
        PowerSwitch
    }

    public enum WyBusDeviceMeasuringMode
    {
        Single,
        Differential
    }

    public enum OffsetMode
    {
        Relative,
        Absolute
    }
}
