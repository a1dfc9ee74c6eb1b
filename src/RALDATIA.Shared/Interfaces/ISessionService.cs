/*
 * Contract for starting a session, sending device probes and reporting ApplicationState changes.
 */
using RALDATIA.Shared.Api;
using RALDATIA.Shared.Domain;

namespace RALDATIA.Shared.Interfaces;

public interface ISessionService
{
    public Task StartSessionAsync();

    Task SendDeviceProbesAsync();
    
    event EventHandler<ApplicationState> ApplicationStateChanged;
}
