using Microsoft.Extensions.Logging;
using System;
using System.Windows.Forms;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reports this computer's name when the user works on it directly, and nothing inside a
    /// remote session.
    /// </summary>
    public class WindowsProbe : Probe
    {
        public const string ProbeType = "windows";
        private readonly ILogger _logger;

        public WindowsProbe(string name, ILogger logger)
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
                if (SystemInformation.TerminalServerSession)
                {
                    _logger.LogDebug("WindowsProbe: running in a terminal server session");
                    return string.Empty;
                }

                return Environment.MachineName;
            }
        }
    }
}
