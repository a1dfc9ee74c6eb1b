namespace RALDATIA.Shared.Devices;

/// <summary>
/// What the device probe visitors found. Two instances are equal when every list holds the same
/// values in the same order; a missing list equals an empty one.
/// </summary>
public class DeviceProbeValues : IEquatable<DeviceProbeValues>
{
    public List<string>? Virtual { get; set; }

    public List<string>? Computer { get; set; }

    public List<string>? Mac { get; set; }

    public List<string>? Wifi { get; set; }

    public List<string>? Monitor { get; set; }

    private IEnumerable<List<string>?> Lists => [Virtual, Computer, Mac, Wifi, Monitor];

    public bool Equals(DeviceProbeValues? other) =>
        other is not null && Lists.Zip(other.Lists).All(pair => (pair.First ?? []).SequenceEqual(pair.Second ?? []));

    public override bool Equals(object? obj) => obj is DeviceProbeValues other && Equals(other);

    public override int GetHashCode() => string.Join("|", Lists.Select(list => string.Join(",", list ?? []))).GetHashCode();

    public static bool operator ==(DeviceProbeValues? left, DeviceProbeValues? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(DeviceProbeValues? left, DeviceProbeValues? right) => !(left == right);
}
