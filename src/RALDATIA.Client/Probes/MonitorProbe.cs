/*
 * Turns the WMI monitor serial list from MonitorDeviceProbeVisitor into one comma-separated
 * string, keeping only the serials that begin with the upper-cased prefix. Any failure is logged
 * and gives an empty string.
 */
using Microsoft.Extensions.Logging;
using RALDATIA.Shared.Devices;
using System;
using System.Linq;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reports the serial numbers of the connected monitors that start with the upper-cased
    /// Prefix, comma-separated.
    /// </summary>
    public class MonitorProbe : Probe
    {
        public const string ProbeType = "monitor";
        public string Prefix { get; }
        private readonly ILogger _logger;

        public MonitorProbe(string name, string prefix, ILogger logger)
            : base(name)
        {
            Prefix = prefix;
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
                    // The match is ordinal, so a null or empty Prefix keeps every serial. A prefix
                    // "ab" keeps "AB123" but not "ab123". Serials are joined in WMI order, for
                    // example "AB1,AB2".
                    return string.Join(",", MonitorDeviceProbeVisitor.GetMonitorSerials()
                        .Where(serial => serial.StartsWith((Prefix ?? string.Empty).ToUpper(), StringComparison.Ordinal)));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MonitorProbe: Error while getting value");
                    return string.Empty;
                }
            }
        }
    }
}
