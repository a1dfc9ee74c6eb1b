/*
 * Contract for a named virtual desktop status source, which reports whether it is active and
 * supplies its lock and unlock events.
 */
using RALDATIA.Shared.Events;

namespace RALDATIA.Shared.Interfaces;

public interface IVirtualDesktopStatusService
{
    string Name { get; }
    
    public bool IsActive();
    
    public Event LockDesktopEvent { get; }

    public Event UnlockDesktopEvent { get; }
}
