/*
 * Contract for sending each event type and returning the resulting ApplicationState. It remembers
 * the last event sent, and sign-out is its only synchronous call.
 */
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Events;

namespace RALDATIA.Shared.Interfaces;

public interface IEventSenderService
{
    public Event LastEvent { get; }

    public Task<ApplicationState> SendSignInAsync(CancellationToken cancellationToken = default);

    public Task<ApplicationState> SendHeartBeatAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Lock and unlock take the event to send, while the other calls build their own.
    /// </summary>
    public Task<ApplicationState> SendLockAsync(Event @event, CancellationToken cancellationToken = default);
    
    public Task<ApplicationState> SendUnlockAsync(Event @event, CancellationToken cancellationToken = default);
    
    public Task<ApplicationState> SendShowMeAsync(CancellationToken cancellationToken = default);
    
    public Task<ApplicationState> SendHideMeAsync(CancellationToken cancellationToken = default);

    public Task<ApplicationState> SendShowCodeAsync(CancellationToken cancellationToken = default);

    public ApplicationState SendSignOutEvent();
}
