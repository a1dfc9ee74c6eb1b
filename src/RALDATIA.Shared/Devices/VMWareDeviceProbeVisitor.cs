/*
 * Looks up a client machine name stored under the current user's Volatile Environment registry
 * key, both at the top level and under the current process's session ID. When a name is found, it
 * tags the probe values as virtual with the "vmware" type and adds the name to the computer list.
 * Nothing is added when neither value exists or both are empty.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    public class VMWareDeviceProbeVisitor : IDeviceProbeVisitor
    {
        public const string ProbeType = "vmware";

        private readonly ILogger<VMWareDeviceProbeVisitor> _logger;

        public VMWareDeviceProbeVisitor(ILogger<VMWareDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(VMWareDeviceProbeVisitor));

            var subkeys = new List<string>();
            var computerName = string.Empty;

            // Each entry is a full key path whose last segment is the value name, and
            // Path.GetDirectoryName and Path.GetFileName split it at the final backslash; e.g.
            // session 2 gives the key "HKEY_CURRENT_USER\Volatile Environment\2" and the value
            // "ViewClient_Machine_Name".
            subkeys.Add("HKEY_CURRENT_USER\\Volatile Environment\\ViewClient_Machine_Name");
            subkeys.Add($"HKEY_CURRENT_USER\\Volatile Environment\\{Process.GetCurrentProcess().SessionId}\\ViewClient_Machine_Name");

            foreach (var key in subkeys)
            {
                var path = Path.GetDirectoryName(key)!;
                var name = Path.GetFileName(key)!;

                if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(name))
                {
                    var value = Registry.GetValue(path, name, null);

                    // Both keys are always read, and a later non-empty value overwrites an earlier
                    // one, so the session-specific name wins when both exist.
                    if(value != null && !string.IsNullOrEmpty(Convert.ToString(value)))
                    {
                        computerName = Convert.ToString(value);
                    }
                }
            }

            if (!string.IsNullOrEmpty(computerName))
            {
                probeValues.Virtual ??= [];
                probeValues.Virtual.TryAdd(ProbeType);

                probeValues.Computer ??= [];
                probeValues.Computer.TryAdd(computerName);

                _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(VMWareDeviceProbeVisitor), computerName);
            }
            else
            {
                _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(VMWareDeviceProbeVisitor));
            }
        }
    }
}
