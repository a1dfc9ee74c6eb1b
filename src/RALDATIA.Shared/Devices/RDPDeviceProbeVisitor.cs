/*
 * Reads the current terminal services session through Cassia. If it is active and has a non-blank
 * client name, it tags the values as virtual with "rdp" and adds the client name to Computer.
 */
using Cassia;
using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Extensions;

namespace RALDATIA.Shared.Devices
{
    /// <summary>
    /// Reports the name of the remote desktop client that the active terminal services session
    /// comes from.
    /// </summary>
    public class RDPDeviceProbeVisitor : IDeviceProbeVisitor
    {
        public const string ProbeType = "rdp";

        private readonly ILogger<RDPDeviceProbeVisitor> _logger;

        public RDPDeviceProbeVisitor(ILogger<RDPDeviceProbeVisitor> logger)
        {
            _logger = logger;
        }

        public void Visit(DeviceProbeValues probeValues)
        {
            _logger.LogDebug("Visit: {deviceProbeVisitor}", nameof(RDPDeviceProbeVisitor));

            try
            {
                var session = new TerminalServicesManager().CurrentSession;
                // Both conditions must hold. An inactive session or a blank name falls through to
                // the no-value log, as does any exception, which is logged at debug level only.
                if (session.ConnectionState == ConnectionState.Active && !string.IsNullOrWhiteSpace(session.ClientName))
                {
                    probeValues.Virtual ??= [];
                    probeValues.Virtual.TryAdd(ProbeType);

                    probeValues.Computer ??= [];
                    probeValues.Computer.TryAdd(session.ClientName);

                    _logger.LogDebug("Visit: {deviceProbeVisitor} => {value}", nameof(RDPDeviceProbeVisitor), session.ClientName);
                    // Returning here skips the no-value log that follows the try block.
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Visit: {deviceProbeVisitor} failed", nameof(RDPDeviceProbeVisitor));
            }

            _logger.LogDebug("Visit: {deviceProbeVisitor} => No value", nameof(RDPDeviceProbeVisitor));
        }
    }
}
