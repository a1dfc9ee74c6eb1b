using System.Net;

namespace RALDATIA.Shared.Domain;

/// <summary>
/// The server's reply to an event: a new configuration on success, an error otherwise.
/// </summary>
public class SendEventResponse
{
    public HttpStatusCode StatusCode { get; set; }

    public DomainConfiguration? Configuration { get; set; }

    public ErrorResponse? Error { get; set; }
}

public class ErrorResponse
{
    public string? Message { get; set; }
}
