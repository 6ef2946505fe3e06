/*
 * Describes one firmware image by device type, version, hardware revision and package data. Two
 * instances compare equal on device type, version and hardware revision alone.
 */
namespace Calsaria.WyBus
{
    using System;

    public class CWyBusFirmware
    {
        internal ulong _handle;
        public CWyBusVersion PackageVersion;
        public WyBusChannelType DeviceType;
        public string DeviceTypeName;
        public CWyBusVersion Version;
        public string hwRevision;
        public ValueType Created;

        public string VersionString
        {
            get
            {
                string local = this.Version.ToString();
                // Keeps this instance reachable until after the version text has been built.
                GC.KeepAlive(this);
                return local;
            }
        }

        /// <summary>
        /// Reads fields of both operands directly, so a null operand throws; PackageVersion,
        /// DeviceTypeName, Created and _handle take no part in the comparison.
        /// </summary>
        public static bool operator ==(CWyBusFirmware a, CWyBusFirmware b)
        {
            return (((a.DeviceType == b.DeviceType) && (a.Version == b.Version)) && (a.hwRevision == b.hwRevision));
        }

        public static bool operator !=(CWyBusFirmware a, CWyBusFirmware b)
        {
            return !(a == b);
        }
    }
}
