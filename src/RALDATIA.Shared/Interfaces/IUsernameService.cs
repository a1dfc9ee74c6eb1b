/*
 * Contracts for one probe's user name and for the full user name list.
 */
namespace RALDATIA.Shared.Interfaces;

public interface IUsernameProbe
{
    string Username { get; }
}

public interface IUsernameService
{
    public string[] GetUsernames();
}
