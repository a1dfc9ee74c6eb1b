/*
 * Adds Environment.MachineName to the Computer list, creating the list when it is null.
 */
using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    /// <summary>
    /// Reports this computer's machine name.
    /// </summary>
    public class ComputerDeviceProbeVisitor : IDeviceProbeVisitor
    {
        private readonly ILogger<ComputerDeviceProbeVisitor> _logger;

        public ComputerDeviceProbeVisitor(ILogger<ComputerDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(ComputerDeviceProbeVisitor));

            probeValues.Computer ??= [];
            // The name is added on every visit with no remote-session check, so it can sit beside
            // client names that other visitors add.
            probeValues.Computer.TryAdd(Environment.MachineName);

            _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(ComputerDeviceProbeVisitor), Environment.MachineName);
        }
    }
}
