/*
 * Looks up the Citrix ClientName in two ICA registry keys, stopping at the first non-blank one.
 * When a name is found, it marks the values as virtual with "citrix" and adds the name to
 * Computer, creating either list when needed.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    /// <summary>
    /// Reports the Citrix client's machine name, read from the ICA session keys.
    /// </summary>
    public class CitrixComputerDeviceProbeVisitor : IDeviceProbeVisitor
    {
        public const string ProbeType = "citrix";

        private readonly ILogger<CitrixComputerDeviceProbeVisitor> _logger;

        public CitrixComputerDeviceProbeVisitor(ILogger<CitrixComputerDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(CitrixComputerDeviceProbeVisitor));

            // The session-specific key is tried first, then the shared key.
            var keys = new List<string>
            {
                $@"HKEY_LOCAL_MACHINE\SOFTWARE\CITRIX\ICA\session\{Process.GetCurrentProcess().SessionId}\connection",
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Citrix\ICA\session"
            };

            // Stays empty when both lookups fail: Registry.GetValue returns null for a missing key
            // and the empty default for a missing value, and both end as an empty string.
            var computerName = string.Empty;
            foreach (var key in keys)
            {
                computerName = Registry.GetValue(key, "ClientName", string.Empty) as string ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(computerName))
                {
                    break;
                }
            }

            if (!string.IsNullOrWhiteSpace(computerName))
            {
                // Lists are created only inside this branch, so a session with no Citrix name
                // leaves Virtual and Computer as they were, possibly null.
                probeValues.Virtual ??= [];
                probeValues.Virtual.TryAdd(ProbeType);

                probeValues.Computer ??= [];
                probeValues.Computer.TryAdd(computerName);

                _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(CitrixComputerDeviceProbeVisitor), computerName);
            }
            else
            {
                _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(CitrixComputerDeviceProbeVisitor));
            }
        }
    }
}
