using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Devices;
using System;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reports the connected and nearby Wi-Fi SSIDs, comma-separated, connected ones first. It
    /// never throws: where Wi-Fi cannot be read the value is empty.
    /// </summary>
    public class WiFiProbe : Probe
    {
        public const string ProbeType = "wifi";
        private readonly ILogger _logger;

        public WiFiProbe(string name, ILogger logger)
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
                    WifiDeviceProbeVisitor.GetWifi(out _, out _, out var value);
                    return value;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "WiFiProbe: Error while getting value");
                    return string.Empty;
                }
            }
        }
    }
}
