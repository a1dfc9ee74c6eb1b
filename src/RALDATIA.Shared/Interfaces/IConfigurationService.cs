/*
 * Contract for a domain configuration service: asynchronous initialization, a success flag, URLs,
 * replacing the configuration with a bool result, and an event raised on updates.
 */
using RALDATIA.Shared.Domain;

namespace RALDATIA.Shared.Interfaces;

public interface IConfigurationService
{
    DomainConfiguration? Configuration { get; }
    string? Url { get; }
    string? DomainUrl { get; }
    
    bool InitializationSucceeded { get;  }
    
    string? ConfigurationUrl { get; }
    
    public Task InitializeConfiguration(CancellationToken cancellationToken);
    
    bool UpdateConfiguration(DomainConfiguration? configuration);
    
    event EventHandler? ConfigurationUpdated;
}
