/*
 * Asks Cassia for this process's terminal services session and returns its client name only while
 * that session is active. Any failure is logged and gives an empty string.
 */
using Cassia;
using Microsoft.Extensions.Logging;
using System;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reports the name of the remote desktop client of the active terminal services session.
    /// </summary>
    public class RDPProbe : Probe
    {
        public const string ProbeType = "rdp";
        private readonly ILogger _logger;

        public RDPProbe(string name, ILogger logger)
            : base(name)
        {
            _logger = logger;
        }

        public override string Type => ProbeType;

        public override string Identification => ProbeType;

        public override string Value
        {
            get
            {
                try
                {
                    var session = new TerminalServicesManager().CurrentSession;
                    // Any state other than Active yields an empty string. For an active session,
                    // ClientName is returned as Cassia gives it, which may itself be empty.
                    return session.ConnectionState == ConnectionState.Active ? session.ClientName : string.Empty;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "RDPProbe: Error while getting value");
                    return string.Empty;
                }
            }
        }
    }
}
