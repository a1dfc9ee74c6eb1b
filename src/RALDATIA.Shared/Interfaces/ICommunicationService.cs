/*
 * Contract for sending events synchronously or asynchronously, keeping a string dictionary of
 * current values, holding an access token and probe values, listing user names, and checking for
 * updates against an optional alternative domain.
 */
using System.Collections.ObjectModel;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Domain.AutoUpdate;
using RALDATIA.Shared.Events;

namespace RALDATIA.Shared.Interfaces;

public interface ICommunicationService
{
    Task<SendEventResponse?> SendEventAsync(Event eventType, CancellationToken cancellationToken);
    SendEventResponse? SendEvent(Event eventType);
    
    ReadOnlyDictionary<string, string> GetCurrentValues();
    void ClearCurrentValues();
    string GetCurrentValue(string key);
    void AddCurrentValue(string key, string value);

    AccessTokenStorage AccessToken { get; set; }

    /// <summary>
    /// Each probe value carries a flag that marks whether it is sent along with events.
    /// </summary>
    List<(string Name, string Value, bool IncludeWithEvent)> ProbeValues { get; }

    string GetUsernameList();

    AutoUpdateConfiguration? CheckForUpdates(string? alternativeUpdateDomain);
}
