namespace RALDATIA.Shared.Domain;

/// <summary>
/// The configuration the organisation's server hands out, both from the tray configuration URL
/// and in the reply to every event.
/// </summary>
public class DomainConfiguration
{
    public ApplicationSettings? ApplicationSettings { get; set; }

    public ApplicationActionFormat[]? ApplicationActions { get; set; }
}

public class ApplicationSettings
{
    public EventSettings? EventSettings { get; set; }

    public TraySettings? TraySettings { get; set; }

    public WindowSettings? WindowSettings { get; set; }
}

public class EventSettings
{
    public string? v2Url { get; set; }

    public string? Url { get; set; }

    /// <summary>
    /// Seconds between heartbeats.
    /// </summary>
    public int? HeartBeatTimeout { get; set; }

    /// <summary>
    /// Names of the events (besides the heartbeat) that are sent to the server.
    /// </summary>
    public List<string>? FireOn { get; set; }

    public List<EventFormat>? Formats { get; set; }
}

/// <summary>
/// One value sent with each event: Type names the probe, Name the key it is sent under, and Key,
/// Var, Prefix or Path are the probe's argument.
/// </summary>
public class EventFormat
{
    public string? Type { get; set; }

    public string? Name { get; set; }

    public string? Key { get; set; }

    public string? Var { get; set; }

    public string? Prefix { get; set; }

    public string? Path { get; set; }
}

public class TraySettings
{
}

public class WindowSettings
{
    public string? Url { get; set; }

    public string? Title { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public bool? Resize { get; set; }
}

public class ApplicationActionFormat
{
    public string? Action { get; set; }

    public string? Url { get; set; }
}
