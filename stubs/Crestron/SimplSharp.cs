// Stands in for the processor's SDK (Crestron.SimplSharp): the log and the network adapter's
// MAC address, the only members the driver calls.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public enum EthernetAdapterType
    {
        EthernetLANAdapter,
    }

    /// <summary>The processor's log: each entry is a line on the console with its level.</summary>
    public static class ErrorLog
    {
        public static void Notice(string message) => Console.WriteLine("Notice: " + message);

        public static void Error(string message) => Console.WriteLine("Error: " + message);
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS,
        }

        /// <summary>This machine has one adapter that counts: the LAN adapter is 0.</summary>
        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type) => 0;

        /// <summary>The MAC address of this machine's first non-loopback adapter, as aa:bb:cc:dd:ee:ff.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Skip(adapterId)
                .FirstOrDefault();
            byte[] bytes = adapter == null ? new byte[0] : adapter.GetPhysicalAddress().GetAddressBytes();
            return string.Join(":", bytes.Select(value => value.ToString("x2")));
        }
    }
}
