namespace RALDATIA.Shared.Devices;

/// <summary>
/// The body of a device probe post.
/// </summary>
public class DeviceProbe
{
    public DeviceProbeValues? Probes { get; set; }
}
