/*
 * Looks up a client MAC address stored under the current user's Volatile Environment registry key,
 * reading the top-level value before the one under the current process's session ID. When an
 * address is found, it adds the virtual tag and puts the address in the probe's MAC list.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    public class VMWareMacDeviceProbeVisitor : IDeviceProbeVisitor
    {
        public const string ProbeType = "vmwaremac";

        private readonly ILogger<VMWareMacDeviceProbeVisitor> _logger;

        public VMWareMacDeviceProbeVisitor(ILogger<VMWareMacDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(VMWareMacDeviceProbeVisitor));

            var subkeys = new List<string>();

            subkeys.Add("HKEY_CURRENT_USER\\Volatile Environment\\ViewClient_MAC_Address");
            subkeys.Add($"HKEY_CURRENT_USER\\Volatile Environment\\{Process.GetCurrentProcess().SessionId}\\ViewClient_MAC_Address");

            var value = string.Empty;

            foreach (var key in subkeys)
            {
                var path = Path.GetDirectoryName(key)!;
                var name = Path.GetFileName(key)!;

                if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(name))
                {
                    // A missing value gives the empty default, and a value that is not a string
                    // becomes empty through the as cast. Only a non-blank string stops the loop,
                    // so the top-level value wins over the session value.
                    value = Registry.GetValue(path, name, string.Empty) as string ?? string.Empty;

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        break;
                    }
                }
            }

            // Whitespace-only text counts as no value here, while the machine-name visitor rejects
            // only empty strings.
            if (!string.IsNullOrWhiteSpace(value))
            {
                probeValues.Virtual ??= [];
                probeValues.Virtual.TryAdd(VMWareDeviceProbeVisitor.ProbeType);

                probeValues.Mac ??= [];
                probeValues.Mac.TryAdd(value);

                _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(VMWareMacDeviceProbeVisitor), value);
            }
            else
            {
                _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(VMWareMacDeviceProbeVisitor));
            }
        }
    }
}
