/*
 * Collects device probe values by handing one new values object to each registered visitor in list
 * order and returning that object.
 */
using System.Collections.Generic;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Interfaces;

namespace RALDATIA.Shared.Services
{
    internal class DeviceService : IDeviceService
    {
        private readonly IList<IDeviceProbeVisitor> _deviceProbes;
        private DeviceProbeValues _deviceProbeValues = new DeviceProbeValues();

        public DeviceService(IList<IDeviceProbeVisitor> deviceProbes)
        {
            _deviceProbes = deviceProbes;
        }

        public DeviceProbeValues GetDeviceProbeValues()
        {
            // A fresh object on each call keeps earlier results out. An empty list returns a
            // default object. A visitor that throws ends the call with no result.
            var probeValues = new DeviceProbeValues();
            foreach (var probe in _deviceProbes)
            {
                    probe.Visit(probeValues);
            }

            return probeValues;
        }
    }
}
