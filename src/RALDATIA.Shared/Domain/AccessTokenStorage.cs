/*
 * Holds an access token and whether it has been confirmed, both settable.
 */
namespace RALDATIA.Shared.Domain;

public class AccessTokenStorage
{
    public string? AccessToken { get; set; }

    public bool AccessTokenHasBeenConfirmed { get; set; }
}
