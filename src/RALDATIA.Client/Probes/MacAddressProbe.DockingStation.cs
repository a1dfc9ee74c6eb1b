using System;
using System.Net.NetworkInformation;

namespace RALDATIA.Client.Probes
{
    public partial class MacAddressProbe
    {
        /// <summary>
        /// A wired adapter of a docking station or USB dongle keeps its address while undocked, so
        /// it is counted even when it is down. It is told by its description.
        /// </summary>
        private static bool IsDockingStationNic(NetworkInterface networkInterface)
        {
            var description = networkInterface.Description ?? string.Empty;
            return description.Contains("dock", StringComparison.OrdinalIgnoreCase)
                   || description.Contains("USB", StringComparison.OrdinalIgnoreCase)
                   || description.Contains("Thunderbolt", StringComparison.OrdinalIgnoreCase);
        }
    }
}
