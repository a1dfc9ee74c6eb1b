/*
 * Runs VMWareMacDeviceProbeVisitor on a fresh DeviceProbeValues and reports the first MAC address
 * it collected, but only when that address begins with the upper-cased Prefix. Failures are logged
 * and give an empty string.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RALDATIA.Shared.Devices;
using System;
using System.Linq;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reports the VMware Horizon client's MAC address when it starts with the upper-cased Prefix.
    /// </summary>
    public class VMWareMacProbe : Probe
    {
        public const string ProbeType = "vmwaremac";
        public string Prefix { get; }
        private readonly ILogger _logger;

        public VMWareMacProbe(string name, string prefix, ILogger logger)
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
                    var values = new DeviceProbeValues();
                    // The visitor gets a null logger, so its own debug output is dropped; only
                    // this probe's error log remains.
                    new VMWareMacDeviceProbeVisitor(NullLogger<VMWareMacDeviceProbeVisitor>.Instance).Visit(values);
                    var mac = values.Mac?.FirstOrDefault() ?? string.Empty;
                    // IndexOf equal to 0 is an ordinal starts-with test. An empty prefix matches
                    // any address, and with no address the result is empty either way.
                    return mac.IndexOf((Prefix ?? string.Empty).ToUpper(), StringComparison.Ordinal) == 0 ? mac : string.Empty;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "VMWareMacProbe: Error while getting value");
                    return string.Empty;
                }
            }
        }
    }
}
