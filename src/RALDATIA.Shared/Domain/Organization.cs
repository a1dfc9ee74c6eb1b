namespace RALDATIA.Shared.Domain;

public class Organization
{
    public string? Name { get; set; }

    public string? TrayConfigUrl { get; set; }

    /// <summary>
    /// Shown in the organisation list.
    /// </summary>
    public override string ToString() => Name ?? TrayConfigUrl ?? string.Empty;
}
