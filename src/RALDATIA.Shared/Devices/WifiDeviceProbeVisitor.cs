/*
 * Collects Wi-Fi SSIDs, both connected and nearby, through ManagedNativeWifi and adds them to the
 * probe's Wifi list when any are found. Visit first checks for an active wired link and logs it,
 * then calls GetWifi. GetWifi rescans at most once every 30 seconds; otherwise it returns results
 * held in static fields shared by all instances. Any exception raised while reading or adding the
 * SSIDs is logged as a warning and does not escape Visit.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using ManagedNativeWifi;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    public class WifiDeviceProbeVisitor : IDeviceProbeVisitor
    {
        public const string ProbeType = "wifi";

        private readonly ILogger<WifiDeviceProbeVisitor> _logger;

        public WifiDeviceProbeVisitor(ILogger<WifiDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(WifiDeviceProbeVisitor));

            if (IsEthernetConnected())
            {
                _logger.LogDebug("Computer is connected to cable.");
                _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(WifiDeviceProbeVisitor));
            }

            try
            {
                // value is the comma-joined SSID list, so it is empty only when no network is
                // connected or visible.
                GetWifi(out var nearbyWifis, out var currentWifis, out var value);

                if (!string.IsNullOrEmpty(value))
                {
                    probeValues.Wifi ??= [];
                    probeValues.Wifi.TryAddRange(currentWifis);
                    probeValues.Wifi.TryAddRange(nearbyWifis);      //  Include nearby wifi access points for the time being
                    _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(WifiDeviceProbeVisitor), value);
                }
                else
                {
                    _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(WifiDeviceProbeVisitor));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Visit: {deviceProbeVisitor} failed", nameof(WifiDeviceProbeVisitor));
            }
        }

        #region Cache

        /// <summary>
        /// The cache state is static, so every instance and every call within the window sees the
        /// same list objects; the MinValue start means the first call always scans.
        /// </summary>
        private static DateTime _lastVisit = DateTime.MinValue;
        private static List<string> _lastNearbyWifis = [];
        private static List<string> _lastCurrentWifis = [];
        private static string _lastWifis = string.Empty;

        public static void GetWifi(out List<string> nearbyWifis, out List<string> currentWifis, out string value)
        {
            // if last visit was less than 30 seconds ago, return cached value
            if (_lastVisit.AddSeconds(30) > DateTime.Now)
            {
                nearbyWifis = _lastNearbyWifis;
                currentWifis = _lastCurrentWifis;
                value = _lastWifis;
                return;
            }

            // EnumerateAvailableNetworkSsids() and EnumerateConnectedNetworkSsids() return
            // IEnumerable<NetworkIdentifier>, which is converted to string values here.

            nearbyWifis = ManagedNativeWifi.NativeWifi.EnumerateAvailableNetworkSsids()
                .Select(x => x.ToString())           // Convert NetworkIdentifier to string
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();

            currentWifis = ManagedNativeWifi.NativeWifi.EnumerateConnectedNetworkSsids()
                .Select(x => x.ToString())           // Convert NetworkIdentifier to string
                .ToList();

            // Remove any currently connected network from the list of "nearby" SSIDs
            foreach (var x in currentWifis)
            {
                // Remove drops only the first match, which is enough because the nearby list was
                // made distinct; e.g. connected ["A"] and available ["A","B","B"] give nearby
                // ["B"], combined list ["A","B"] and value "A,B".
                nearbyWifis.Remove(x);
            }

            // Combine
            currentWifis.AddRange(nearbyWifis);

            // Store them as a single comma-delimited string
            value = string.Join(",", currentWifis);

            // Save in the cache for next time
            _lastVisit = DateTime.Now;
            // The cache keeps the same list instances that were just returned, with currentWifis
            // already holding the nearby SSIDs appended after the connected ones.
            _lastNearbyWifis = nearbyWifis;
            _lastCurrentWifis = currentWifis;
            _lastWifis = value;
        }
        #endregion Cache

        /// <summary>
        /// Determine if the machine is connected to a cable.
        /// </summary>
        /// <returns>True if it is cabled connection.</returns>
        private bool IsEthernetConnected()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
                    || ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet3Megabit
                    || ni.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        _logger.LogDebug("NetworkInterface: Name={name} Type={type} ", ni.Name, ni.NetworkInterfaceType);

                        // An up Ethernet-type adapter counts as a cable connection only when it
                        // reports at least one DHCP server, so an adapter with a static address
                        // does not match; the first matching adapter ends the search.
                        if (ni.GetIPProperties().DhcpServerAddresses.Count > 0)
                        {
                            _logger.LogDebug("NetworkInterface connected as cable: IP={ip}", ni.GetIPProperties().DhcpServerAddresses[0].Address);
                            return true;
                        }
                    }
                }
            }

            // Also reached when the machine reports no network adapters at all.
            return false;
        }
    }
}
