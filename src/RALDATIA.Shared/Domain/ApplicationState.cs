/*
 * Lists the states the application can be in, from Initializing to Locked.
 */
namespace RALDATIA.Shared.Domain;

public enum ApplicationState
{
    Initializing,
    Running,
    Remote,
    Error,
    NotAuthorized,
    Terminating,
    Locked
}
