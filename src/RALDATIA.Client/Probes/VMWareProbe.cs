/*
 * Runs VMWareDeviceProbeVisitor on a fresh DeviceProbeValues and returns the first computer name
 * it collected. It returns an empty string when there is none, or when the visit throws, which is
 * logged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RALDATIA.Shared.Devices;
using System;
using System.Linq;

namespace RALDATIA.Client.Probes
{
    /// <summary>
    /// Reports the VMware Horizon client's machine name, as the VMware device probe visitor reads it.
    /// </summary>
    public class VMWareProbe : Probe
    {
        public const string ProbeType = "vmware";
        private readonly ILogger _logger;

        public VMWareProbe(string name, ILogger logger)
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
                    var values = new DeviceProbeValues();
                    new VMWareDeviceProbeVisitor(NullLogger<VMWareDeviceProbeVisitor>.Instance).Visit(values);
                    // Only the first entry is used. Computer starts null on the fresh instance, so
                    // a visitor that adds nothing gives an empty result through the
                    // null-conditional.
                    return values.Computer?.FirstOrDefault() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "VMWareProbe: Error while getting value");
                    return string.Empty;
                }
            }
        }
    }
}
