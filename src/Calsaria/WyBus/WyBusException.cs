namespace Calsaria.WyBus
{
    using System;

    public class WyBusException : Exception
    {
        private readonly wyBusLib.EError _error;

        /// <summary>
        /// The device may be null when the error concerns the bus as a whole.
        /// </summary>
        public WyBusException(WyBusDevice device, wyBusLib.EError error)
            : base(device == null ? error.ToString() : string.Format("{0}: {1}", device.Name, error))
        {
            _error = error;
        }

        public int ErrorCode
        {
            get { return (int)_error; }
        }
    }
}
