/*
 * Contract that ApiService implements: it sets the API domain and requests organizations,
 * sessions, device probe uploads and domain configuration. UpdateDomain sets the base address that
 * the relative session calls use.
 */
using RALDATIA.Shared.Api;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Domain;

namespace RALDATIA.Shared.Interfaces;

public interface IApiService
{
    public void UpdateDomain(string domain);
    
    public Task<IList<Organization>> GetOrganizations(string userNames);
    
    Task<ISessionResponse> GetSessionIdAsync(string[] usernames);
    
    public Task<ISessionResponse> SendDeviceProbesAsync(Guid sessionId, DeviceProbe deviceProbe);
    
    public Task<DomainConfiguration> GetConfigurationDataAsync(string selectedUrl);
}
