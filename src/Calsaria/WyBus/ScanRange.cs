/*
 * Holds one scan request: a From/To byte range, a protocol filter and the port URLs to scan. Every
 * constructor stores the range as given. Overloads taking interfaces turn them into URLs through
 * Module1.GetInterfaceUrls, and overloads without a protocol use WyBusProtocolType.All.
 */
namespace Calsaria.WyBus
{
    public class ScanRange
    {
        public byte From;
        public byte To;
        public WyBusProtocolType Protocol;
        public string[] PortUrls;

        public ScanRange(byte from, byte to, WyBusProtocolType protocol, params WyBusInterface[] interfaces)
        {
            this.From = from;
            this.To = to;
            this.Protocol = protocol;
            this.PortUrls = Module1.GetInterfaceUrls(interfaces);
        }

        public ScanRange(byte from, byte to, WyBusProtocolType protocol, params string[] portUrls)
        {
            this.From = from;
            this.To = to;
            this.Protocol = protocol;
            // The array is kept as passed, not copied, so later changes by the caller show through
            // here.
            this.PortUrls = portUrls;
        }

        public ScanRange(byte from, byte to, params WyBusInterface[] interfaces)
        {
            this.From = from;
            this.To = to;
            this.Protocol = WyBusProtocolType.All;
            this.PortUrls = Module1.GetInterfaceUrls(interfaces);
        }

        public ScanRange(byte from, byte to, params string[] portUrls)
        {
            this.From = from;
            this.To = to;
            this.Protocol = WyBusProtocolType.All;
            this.PortUrls = portUrls;
        }
    }
}
