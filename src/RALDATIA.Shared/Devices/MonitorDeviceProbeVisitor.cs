/*
 * Queries WMI's WmiMonitorID class for serial numbers, decodes them into strings and adds any
 * found to the Monitor list. GetMonitorSerials is public and static, so MonitorProbe can filter
 * the same list. A WMI failure is caught in Visit and logged at debug level only.
 */
using System.Management;
using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    /// <summary>
    /// Reports the serial numbers of the connected monitors, read through WMI.
    /// </summary>
    public class MonitorDeviceProbeVisitor : IDeviceProbeVisitor
    {
        public const string ProbeType = "monitor";

        private readonly ILogger<MonitorDeviceProbeVisitor> _logger;

        public MonitorDeviceProbeVisitor(ILogger<MonitorDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(MonitorDeviceProbeVisitor));

            try
            {
                // An empty result and a thrown exception end the same way: with the no-value log
                // and the Monitor list untouched.
                var serials = GetMonitorSerials();
                if (serials.Count > 0)
                {
                    probeValues.Monitor ??= [];
                    probeValues.Monitor.TryAddRange(serials);
                    _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(MonitorDeviceProbeVisitor), string.Join(",", serials));
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Visit: {deviceProbeVisitor} failed", nameof(MonitorDeviceProbeVisitor));
            }

            _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(MonitorDeviceProbeVisitor));
        }

        /// <summary>
        /// Serial numbers of the monitors WMI knows (WmiMonitorID), blanks left out. Throws where
        /// WMI is not available.
        /// </summary>
        public static List<string> GetMonitorSerials()
        {
            // The searcher is disposed when the method returns, and only SerialNumberID is
            // selected for each monitor.
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT SerialNumberID FROM WmiMonitorID");
            var serials = new List<string>();
            foreach (var monitor in searcher.Get())
            {
                // The serial is a zero-padded array of character codes.
                var codes = monitor["SerialNumberID"] as ushort[] ?? [];
                // TakeWhile stops at the first zero, so codes 65, 66, 49, 0, 0 give "AB1". Each
                // code becomes one char, and surrounding spaces are trimmed.
                var serial = new string(codes.TakeWhile(code => code != 0).Select(code => (char)code).ToArray()).Trim();
                if (!string.IsNullOrEmpty(serial))
                {
                    serials.TryAdd(serial);
                }
            }

            return serials;
        }
    }
}
