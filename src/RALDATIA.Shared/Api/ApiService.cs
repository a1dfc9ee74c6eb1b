/*
 * Talks to a tray session HTTP API through one shared HttpClient. It opens a session for a set of
 * user names, posts device probe data to that session, and fetches organizations and domain
 * configuration. Request bodies are written as camelCase JSON, and replies are read back
 * case-insensitively, mostly through Deserialize, which logs a bad body and returns null instead
 * of throwing. UpdateDomain replaces the shared client and gives it the base address that the
 * relative session paths resolve against. Session calls report through ISessionResponse:
 * SessionResponse carries errors and bare success codes, and SessionUserResponse carries a newly
 * opened session.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDATIA.Shared.Api;

public class ApiService: IApiService
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Not readonly, because UpdateDomain swaps in a new client.
    /// </summary>
    private HttpClient _httpClient;
    private readonly ILogger<ApiService> _logger;

    public ApiService(ILogger<ApiService> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _httpClient = _httpClientFactory.CreateClient();
    }

    public async Task<ISessionResponse> GetSessionIdAsync(string[] usernames)
    {
        // The JsonPropertyName attribute wins over the camelCase policy, so ["a","b"] is sent as
        // {"userName":["a","b"]}.
        var json = JsonSerializer.Serialize(new SessionRequest(usernames),
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });
        var response = await _httpClient.PostAsync("api/v2/tray/sessions", new StringContent(json, Encoding.UTF8, "application/json"));
        
        var responseBody = await response.Content.ReadAsStringAsync();
        // A failed status yields the error shape with code, message and status (only the status
        // when the body is no JSON error), and a success yields the session user shape.
        return !response.IsSuccessStatusCode ? 
            Deserialize<SessionResponse>(responseBody) ?? new SessionResponse { Status = ((int)response.StatusCode).ToString() } :
            JsonSerializer.Deserialize<SessionUserResponse>(responseBody, new JsonSerializerOptions {PropertyNameCaseInsensitive = true});
    }

    public async Task<ISessionResponse> SendDeviceProbesAsync(Guid sessionId, DeviceProbe deviceProbe)
    {
        var json = JsonSerializer.Serialize(deviceProbe, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        var response = await _httpClient.PostAsync($"api/v2/tray/sessions/{sessionId}/devices", new StringContent(json, Encoding.UTF8, "application/json"));
        
        string responseBody = await response.Content.ReadAsStringAsync();
        // A body of exactly that text counts as success under any status. Any other non-200
        // status, such as 202 with a different body, falls through to the error path.
        if (responseBody == "Device info sent to queue" || response.StatusCode == HttpStatusCode.OK)
        {
            return new SessionResponse{Code = "200",};
        }
        
        // Other replies are read as an error body, or give only their status when it is no JSON.
        // If it holds no parseable numeric status, HttpStatusCode reports 500.
        return Deserialize<SessionResponse>(responseBody) ?? new SessionResponse { Status = ((int)response.StatusCode).ToString() };
    }

    public async Task<IList<Organization>> GetOrganizations(string userNames)
    {
        // This URL is absolute, so it ignores the base address, and the user names go into the
        // query escaped.
        var url = $"http://client.example/api/v1/pelrenix/orgs/me?userName={Uri.EscapeDataString(userNames)}";
        
        var data = await GetAsync<List<Organization>>(url);
        // A failed request or an unreadable body gives null, which becomes an empty list.
        return data ?? [];
    }
    
    public Task<DomainConfiguration> GetConfigurationDataAsync(string selectedUrl)
    {
        // Resolves to null on a non-success status, a thrown request or an unreadable body.
        return GetAsync<DomainConfiguration>(selectedUrl);
    }
    
    public void UpdateDomain(string domain)
    {
        // The old client is disposed before its replacement is created, so it cannot be used again
        // after this call.
        _httpClient?.Dispose();
        _httpClient = _httpClientFactory.CreateClient();
        // A domain that is not an absolute URI throws here, and the new client is left without a
        // base address.
        _httpClient.BaseAddress = new Uri(domain);
    }

    /// <summary>
    /// Errors are logged and never thrown: a non-success status, an exception or a bad body all end
    /// in the null return below.
    /// </summary>
    private async Task<T?> GetAsync<T>(string url) where T : class
    {
        try
        {
            _logger.LogDebug("Request to url {url}", url);
            
            var result = await _httpClient.GetAsync(url);
            _logger.LogDebug("Request to url {url} returned {statuscode}", url, result.StatusCode);
            
            if (result.IsSuccessStatusCode)
            {
                // Blocks on the body read inside an async method.
                string json = result.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                _logger.LogDebug("Received: {content}", json);
                
                return Deserialize<T>(json);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while getting data");
        }

        return default;
    }

    /// <summary>
    /// Null, empty or whitespace text and any parse failure all give default, so callers must
    /// handle null.
    /// </summary>
    private T? Deserialize<T>(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default(T);
        
        try
        {
            var deserializerSettings = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<T>(json, deserializerSettings);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to deserialize {json}", json);
            return default(T);
        }
    }

    /// <summary>
    /// Request body for opening a session. It holds only the user names.
    /// </summary>
    private class SessionRequest
    {
        [JsonPropertyName("userName")]
        public string[] Username { get; }

        public SessionRequest(string[] username)
        {
            Username = username;
        }
    }
}

public interface ISessionResponse
{
    public string Code { get; }
    public string Message { get; }
    public string Status { get; }
    
    /// <summary>
    /// Numeric form of the reply status.
    /// </summary>
    public int HttpStatusCode { get; }
}

public class SessionResponse : ISessionResponse
{
    [JsonPropertyName("message")]
    public string Message { get; set; }
    
    [JsonPropertyName("code")]
    public string Code { get; set; }
    
    [JsonPropertyName("status")]
    public string Status { get; set; }

    public int HttpStatusCode
    {
        get
        {
            // Status "404" gives 404. A null or non-numeric Status, such as "abc", gives 500.
            var result = int.TryParse(Status, out var httpCode);
            return result ? httpCode : 500;
        }
    }
}

/// <summary>
/// Reply for a successfully opened session. Its status members are fixed success values, and its
/// user and organisation ids are required when it is read from JSON.
/// </summary>
public class SessionUserResponse : ISessionResponse
{
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; set; }
    
    [JsonPropertyName("userId")]
    public required string UserId { get; set; }

    [JsonPropertyName("orgId")]
    public required string OrganisationId { get; set; }

    public string Code => "200";
    public string Message => string.Empty;
    
    public string Status => string.Empty;

    public int HttpStatusCode => 200;
}
