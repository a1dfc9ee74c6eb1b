namespace RALDATIA.Shared.Infrastructure.Exceptions;

/// <summary>
/// Thrown for a configured URL that is not an absolute http(s) URL.
/// </summary>
public class InvalidURLException : Exception
{
    public InvalidURLException(string? url)
        : base($"Invalid URL: '{url}'")
    {
    }
}
