/*
 * Plain holder for one network interface's address, subnet mask, gateway and DHCP flag.
 */
using System.Net;

namespace LorbeVan
{
    public class NetworkSettings
    {
        public string InterfaceName { get; set; }
        public IPAddress IpAddress { get; set; }
        public IPAddress SubnetMask { get; set; }
        public IPAddress Gateway { get; set; }
        public bool IsDhcpEnabled { get; set; }
    }
}
