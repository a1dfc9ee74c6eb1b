/*
 * Lists every network interface and keeps those that are up and are Ethernet, Wi-Fi or one further
 * numeric type. It turns each physical address into hex text and adds the results to Mac when any
 * remain.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    /// <summary>
    /// Reports the MAC addresses of the wired and wireless adapters that are up.
    /// </summary>
    public class MacAddressDeviceProbeVisitor : IDeviceProbeVisitor
    {
        private readonly ILogger<MacAddressDeviceProbeVisitor> _logger;

        public MacAddressDeviceProbeVisitor(ILogger<MacAddressDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(MacAddressDeviceProbeVisitor));

            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                             && (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                                 || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                                 || ni.NetworkInterfaceType == (NetworkInterfaceType)53))
                .Select(ni => ni.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length >= 12)
                .ToList();

            // PhysicalAddress.ToString gives hex without separators, so a six-byte address yields
            // 12 characters such as "00155D012345"; shorter results, such as an empty address,
            // were dropped above. When none remain, Mac is left untouched, possibly null.
            if (macs.Count > 0)
            {
                probeValues.Mac ??= [];
                probeValues.Mac.TryAddRange(macs);

                _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(MacAddressDeviceProbeVisitor), string.Join(",", macs));
            }
            else
            {
                _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(MacAddressDeviceProbeVisitor));
            }
        }
    }
}
