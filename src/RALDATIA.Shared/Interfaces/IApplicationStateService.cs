/*
 * Contract for holding the current ApplicationState, changing it, and raising an event with the
 * new state.
 */
using RALDATIA.Shared.Domain;

namespace RALDATIA.Shared.Interfaces;

public interface IApplicationStateService
{
    public event EventHandler<ApplicationState>? ApplicationStateChanged;
    public void SetApplicationState(ApplicationState applicationState);

    ApplicationState CurrentApplicationState { get; }
}
