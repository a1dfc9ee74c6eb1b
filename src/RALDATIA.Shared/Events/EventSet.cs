namespace RALDATIA.Shared.Events;

/// <summary>
/// A set of events; equal events (by name) are held once.
/// </summary>
public class EventSet : HashSet<Event>
{
}
