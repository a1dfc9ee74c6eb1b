/*
 * Visitor contract that receives a DeviceProbeValues instance through Visit.
 */
namespace RALDATIA.Shared.Devices;

public interface IDeviceProbeVisitor
{
    void Visit(DeviceProbeValues probeValues);
}
