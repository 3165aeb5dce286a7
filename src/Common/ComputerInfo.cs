/*
 * Reports this machine's MAC address and IPv4 address from one chosen network adapter, returning
 * fixed fallback values instead of throwing.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DordaVik.Common
{
    /// <summary>
    /// 本机网卡MAC地址与IPv4地址
    /// </summary>
    public class ComputerInfo
    {
        private NetworkInterface getNetworkInterface()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            // The first adapter that is up and is not loopback is preferred. If there is none, the
            // first adapter of any kind is taken, or null when there are no adapters at all.
            return nics.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                ?? nics.FirstOrDefault();
        }

        public string GetMAC()
        {
            try
            {
                NetworkInterface nic = getNetworkInterface();
                if (nic == null) return "";
                byte[] b = nic.GetPhysicalAddress().GetAddressBytes();
                // Each byte becomes two uppercase hex digits and the pairs are joined by hyphens;
                // e.g. bytes 0A 1B give "0A-1B". Any failure gives an empty string.
                return string.Join("-", b.Select(x => x.ToString("X2")));
            }
            catch
            {
                return "";
            }
        }

        public string GetIP()
        {
            try
            {
                NetworkInterface nic = getNetworkInterface();
                if (nic == null) return "127.0.0.1";
                UnicastIPAddressInformation addr = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                return addr == null ? "127.0.0.1" : addr.Address.ToString();
            }
            catch
            {
                return "127.0.0.1";
            }
        }
    }
}
