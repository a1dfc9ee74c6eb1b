/*
 * Contract that supplies one DeviceProbeValues snapshot per call.
 */
using RALDATIA.Shared.Devices;

namespace RALDATIA.Shared.Interfaces;

public interface IDeviceService
{
    DeviceProbeValues GetDeviceProbeValues();
}
