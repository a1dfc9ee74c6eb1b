using RALDATIA.Shared.Infrastructure.Exceptions;

namespace RALDATIA.Shared.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Scheme, host and port of an absolute URL, ending in a slash: "https://a.example:8443/x/y"
    /// gives "https://a.example:8443/". Anything else throws InvalidURLException.
    /// </summary>
    public static string GetDomainFromUrl(this string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidURLException(url);
        }

        return uri.GetLeftPart(UriPartial.Authority) + "/";
    }
}
