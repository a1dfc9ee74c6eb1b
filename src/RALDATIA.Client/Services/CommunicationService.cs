/*
 * Builds the client's event payload as a flat JSON object of key/value pairs gathered by probes,
 * and posts it to the configured URL. The response is turned into a DomainConfiguration on success
 * or an ErrorResponse otherwise. _currentValues is shared state: BuildParametersList rebuilds it
 * for each event, and public methods read and change it. _probeValues records each probe reading
 * from the last rebuild. Only BuildParametersList takes the semaphore. One lazily created static
 * HttpClient serves every request, including the auto-update query in CheckForUpdates.
 */
using RALDATIA.Client.Probes;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Domain.AutoUpdate;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using RALDATIA.Client.Settings;

namespace RALDATIA.Client.Services
{
    /// <summary>  
    /// This service is used to call with the configuration layer 
    /// to fetch the domain configuration
    /// </summary>  

    public class CommunicationService : ICommunicationService
    {
        /// <summary>
        /// Static, so every instance shares one client and the proxy settings read when it was
        /// first created.
        /// </summary>
        private static HttpClient _httpClient;

        private readonly IConfigurationService _configurationService;
        private readonly ILogger<CommunicationService> _logger;
        private readonly IUsernameService _usernameService;
        /// <summary>
        /// Each entry holds probe identification, raw probe value, and whether that reading filled
        /// a key in _currentValues.
        /// </summary>
        List<(string, string, bool)> _probeValues { get; set; }
        /// <summary>
        /// Serialized as the request body. Keys come from probe names plus the fixed entries
        /// "userid", "version", "OS" and, on sign-out, "event".
        /// </summary>
        Dictionary<string, string> _currentValues { get; set; }

        public AccessTokenStorage AccessToken { get; set; }

        private string _version = string.Empty;
        private string _configurationUrl = string.Empty;
        /// <summary>
        /// A count of one lets only one thread rebuild the shared collections at a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreBuildParametersList = new SemaphoreSlim(1, 1);

        public CommunicationService(IConfigurationService configurationService, ILogger<CommunicationService> logger, IUsernameService usernameService)
        {
            _configurationService = configurationService;
            _logger = logger;
            _currentValues = new Dictionary<string, string>
            {
                {"version", GetVersion()}
            };
            _probeValues = new List<(string, string, bool)>();

            _usernameService = usernameService;
            AccessToken = new AccessTokenStorage();

            // Populates the values at construction. It must stay after the assignments above,
            // because BuildParametersList uses _usernameService, _currentValues and _probeValues.
            // The returned JSON is discarded.
            BuildParametersList(Event.Heartbeat);
        }

        /// <summary>
        /// Returns the live list, which the next rebuild clears and refills.
        /// </summary>
        public List<(string, string, bool)> ProbeValues
        {
            get
            {
                return _probeValues;
            }
        }

        public void ClearCurrentValues()
        {
            _currentValues.Clear();
        }

        public string GetCurrentValue(string key)
        {
            // A missing key yields an empty string rather than an exception.
            return _currentValues.ContainsKey(key) ? _currentValues[key] : string.Empty;
        }

        public void AddCurrentValue(string key, string value)
        {
            if (_currentValues.ContainsKey(key))
            {
                _currentValues[key] = value;
            }
            else
            {
                _currentValues.Add(key, value);
            }
        }

        public ReadOnlyDictionary<string, string> GetCurrentValues()
        {
            // The wrapper is a read-only view over the live dictionary, so later rebuilds show
            // through it.
            return new ReadOnlyDictionary<string, string>(_currentValues);
        }

        /// <summary>
        /// A blocking counterpart of SendEventAsync with the same payload and response handling.
        /// Configuration or Error stays null when the body is empty or not valid JSON, because
        /// Deserialize returns default.
        /// </summary>
        public SendEventResponse SendEvent(Event eventType)
        {
            _logger.LogInformation($"SendEvent for {eventType}");

            var url = _configurationService.Url;
            var parameters = BuildParametersList(eventType);
            _logger.LogInformation("SendEvent parameters built");

            var httpClient = GetHttpClient();

            var stringContent = new StringContent(parameters, Encoding.UTF8, "application/json");
            _logger.LogInformation("Post to URL {url} for event {eventType} ", url, eventType);

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url) { Content = stringContent };
            using (var response = httpClient.Send(httpRequest))
            {
                using var streamReader = new StreamReader(response.Content.ReadAsStream());
                var content = streamReader.ReadToEnd();

                _logger.LogInformation("Received {content} with statuscode {statuscode}", content, response.StatusCode);
                var sendEventResponse = new SendEventResponse
                {
                    StatusCode = response.StatusCode,
                };

                if (response.IsSuccessStatusCode)
                {
                    sendEventResponse.Configuration = Deserialize<DomainConfiguration>(content);
                }
                else
                {
                    sendEventResponse.Error = Deserialize<ErrorResponse>(content);
                }

                return sendEventResponse;
            }
        }

        public async Task<SendEventResponse> SendEventAsync(Event eventType, CancellationToken cancellationToken)
        {
            // An already cancelled token skips the request and reports OK, with no configuration.
            // SignOut is exempt, so it is still sent, although PostAsync will then observe the
            // cancelled token.
            if (cancellationToken.IsCancellationRequested && eventType != Event.SignOut)
            {
                return new SendEventResponse { StatusCode = HttpStatusCode.OK };
            }

            _logger.LogInformation($"SendEventAsync for {eventType}");

            var url = _configurationService.Url;
            var parameters = BuildParametersList(eventType);
            _logger.LogInformation("SendEventAsync parameters built");

            var httpClient = GetHttpClient();

            var stringContent = new StringContent(parameters, Encoding.UTF8, "application/json");
            _logger.LogInformation("Post to URL {url} with body {body} ", url, parameters);

            using var response = await httpClient.PostAsync(url, stringContent, cancellationToken);
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            _logger.LogInformation("Received {content} with statuscode {statuscode}", content, response.StatusCode);

            var sendEventResponse = new SendEventResponse
            {
                StatusCode = response.StatusCode
            };

            if (response.IsSuccessStatusCode)
            {
                sendEventResponse.Configuration = Deserialize<DomainConfiguration>(content);
            }
            else
            {
                sendEventResponse.Error = Deserialize<ErrorResponse>(content);
            }

            return sendEventResponse;
        }

        /// <summary>
        /// Usernames are joined with commas, for example "a,b". This string becomes the "userid"
        /// value and the userName query parameter.
        /// </summary>
        public string GetUsernameList()
        {
            _logger.LogDebug("GetUsernameList: Start");
            var userId = string.Join(",", _usernameService.GetUsernames());
            _logger.LogInformation("GetUsernameList: " + userId);
            return userId;
        }

        private T Deserialize<T>(string json)
        {
            // An empty or whitespace body, and JSON that fails to parse, both give default(T).
            // Property names match case-insensitively.
            if (string.IsNullOrWhiteSpace(json)) return default(T);

            try
            {
                var options = new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                };
                return JsonSerializer.Deserialize<T>(json, options);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed to deserialize {json}", json);
                return default;
            }
        }

        /// <summary>
        /// Returns the JSON body for an event. Every event except SignOut rebuilds all values from
        /// fresh probe readings. SignOut keeps the previous values and only sets the event name,
        /// making sure "version" and "OS" are present.
        /// </summary>
        private string BuildParametersList(Event eventType)
        {
            // Wait blocks the calling thread. The finally block releases the semaphore even when
            // building fails.
            _semaphoreBuildParametersList.Wait();
            try
            {
                _logger.LogInformation($"BuildParametersList: Start {eventType}");

                if (eventType != Event.SignOut)
                {
                    // The username list is fetched before clearing. The clear also drops any keys
                    // added through AddCurrentValue.
                    string userId = GetUsernameList();
                    _currentValues.Clear();
                    _probeValues.Clear();

                    _currentValues.Add("userid", userId);
                    _currentValues.Add("version", GetVersion());
                    _currentValues.Add("OS", "windows");

                    // Without configured formats, a single machine-name probe fills the "device"
                    // key.
                    var eventFormats = _configurationService.Configuration?.ApplicationSettings?.EventSettings?.Formats ??
                                      new List<EventFormat>
                                      {
                                  new EventFormat {Type = "machineid", Name = "device"}
                                      };

                    foreach (var format in eventFormats)
                    {
                        try
                        {
                            // Each format type maps to one probe class. Unknown types give null
                            // and are skipped.
                            Probe probe = format.Type switch
                            {
                                "machineid" => new MachineNameProbe(format.Name),
                                "registry" => new RegistryProbe(format.Name, format.Key),
                                "env" => new EnvironmentVariableProbe(format.Name, format.Var),
                                "mac" => new MacAddressProbe(format.Name, format.Prefix),
                                "file" => new FileProbe(format.Name, format.Path),
                                "eventname" => new EventProbe(format.Name) { Event = eventType },
                                "citrix" => new CitrixProbe(format.Name, format.Key, _logger),
                                "citrixmac" => new CitrixMacProbe(format.Name, format.Prefix, _logger),
                                "vmware" => new VMWareProbe(format.Name, _logger),
                                "vmwaremac" => new VMWareMacProbe(format.Name, format.Prefix, _logger),
                                "windows" => new WindowsProbe(format.Name, _logger),
                                "rdp" => new RDPProbe(format.Name, _logger),
                                "wifi" => new WiFiProbe(format.Name, _logger),
                                "monitor" => new MonitorProbe(format.Name, format.Prefix, _logger),
                                _ => null
                            };
                            if (probe == null)
                            {
                                continue;
                            }

                            bool updateProbeValue = false;

                            // %NAME% tokens in the probe value are expanded before storing, but
                            // _probeValues below records the unexpanded probe.Value.
                            string probeValue = ReplaceEnvironmentVariables(probe.Value);

                            _logger.LogDebug("Fetched format variable {probeName}: {probValue} based on probe {probeIdentification}", probe.Name, probeValue, probe.Identification);

                            // The first probe with a given name wins. A later probe with the same
                            // name only fills a value that is still empty. For example, formats
                            // "device" → "" then "device" → "PC1" leave "PC1", with the flag true
                            // on the second entry.
                            if (!_currentValues.ContainsKey(probe.Name))
                            {
                                _currentValues.Add(probe.Name, probeValue);
                                _logger.LogDebug("Added new key " + probe.Name + ": " + probeValue + (string.IsNullOrEmpty(probeValue) ? "(Empty string)" : ""));

                                updateProbeValue = !string.IsNullOrEmpty(probeValue);
                            }
                            else if (string.IsNullOrEmpty(_currentValues[probe.Name]) && !string.IsNullOrEmpty(probeValue))
                            {
                                _currentValues[probe.Name] = probeValue;
                                _logger.LogDebug("Updated key " + probe.Name + ": " + probeValue);

                                updateProbeValue = true;
                            }

                            _probeValues.Add((probe.Identification, probe.Value, updateProbeValue));
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Exception occurred while getting data for type: " + format.Type);
                        }
                    }

                    // When no format produced a "wifi" key, a Wi-Fi probe is read anyway and added
                    // only if it returns a non-empty value.
                    if (!_currentValues.ContainsKey("wifi"))
                    {
                        var wiFiProbe = new WiFiProbe("Wifi", _logger);
                        var wifiValue = wiFiProbe.Value;
                        if (!string.IsNullOrEmpty(wifiValue))
                        {
                            _currentValues.Add("wifi", wifiValue);
                            _probeValues.Add((wiFiProbe.Identification, wifiValue, false));
                        }
                    }

                    // Logs the "device" value, or nothing when that key was never set.
                    _logger.LogInformation("Device identified as: " + _currentValues.GetValueOrDefault("device"));
                }
                else
                {
                    // The value is stored under the probe's name, "event", replacing any earlier
                    // event value.
                    var eventProbe = new EventProbe("event") { Event = eventType };

                    if (_currentValues.ContainsKey(eventProbe.Name))
                    {
                        _currentValues[eventProbe.Name] = eventProbe.Value;
                    }
                    else
                    {
                        _currentValues.Add(eventProbe.Name, eventProbe.Value);
                    }

                    if (!_currentValues.ContainsKey("version"))
                    {
                        _currentValues.Add("version", GetVersion());
                    }

                    if (!_currentValues.ContainsKey("OS"))
                    {
                        _currentValues.Add("OS", "windows");
                    }
                }

                var returnValue = JsonSerializer.Serialize(_currentValues);
                _logger.LogDebug("BuildParametersList: Finished " + returnValue);

                return returnValue;
            }
            finally
            {
                _semaphoreBuildParametersList.Release();
            }
        }

        /// <summary>
        /// Expands %NAME% tokens from process environment variables. Parentheses are allowed inside
        /// names, so "%ProgramFiles(x86)%" matches. Tokens whose variable is unset or empty are
        /// left as written.
        /// </summary>
        private static string ReplaceEnvironmentVariables(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var regex = new Regex(@"%[A-Za-z0-9\(\)]*%");
            var matches = regex.Matches(value);
            if (matches.Count == 0) return value;
            for (int i = 0; i < matches.Count; i++)
            {
                var replacement = Environment.GetEnvironmentVariable(matches[i].Value.Replace("%", ""));
                if (!string.IsNullOrEmpty(replacement))
                {
                    value = value.Replace(matches[i].Value, replacement);
                }
            }

            return value;
        }

        private string GetVersion()
        {
            // Computed once and cached for the instance.
            if (string.IsNullOrWhiteSpace(_version))
            {
                var currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location); //3.2.0.8
                _version = $"{currentVersion.FileMajorPart}.{currentVersion.FileMinorPart}.{currentVersion.FileBuildPart}";
                var productVersion = currentVersion.ProductVersion;
                if (productVersion.Contains("-beta"))
                {
                    _version = $"{currentVersion.FileMajorPart}.{currentVersion.FileMinorPart}.{currentVersion.FileBuildPart}.{currentVersion.FilePrivatePart.ToString().PadLeft(3, '0')}";
                }
            }

            return _version;
        }


        /// <summary>
        /// Returns null when there is no configuration or no application settings, when no domain
        /// can be found, or when the request fails. Otherwise it returns the deserialized
        /// auto-update settings.
        /// </summary>
        public AutoUpdateConfiguration CheckForUpdates(string alternativeUpdateDomain)
        {
            if (_configurationService.Configuration == null || (_configurationService.Configuration != null && _configurationService.Configuration.ApplicationSettings == null))
            {
                return null;
            }

            string configUrl = alternativeUpdateDomain;
            if (string.IsNullOrEmpty(configUrl))
            {
                if (_configurationService.Configuration.ApplicationSettings.EventSettings?.v2Url == null)
                {
                    return null;
                }

                Uri uri = new Uri(_configurationService.Configuration.ApplicationSettings.EventSettings.v2Url);
                // Keeps only the scheme, host and port of v2Url, dropping its path and query.
                configUrl = uri.GetLeftPart(UriPartial.Authority);
            }

            var httpClient = GetHttpClient();
            try
            {
                // The comma-separated username list is escaped so it stays one query value.
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, configUrl + "/api/v1/flw/autoUpdate?userName=" + Uri.EscapeDataString(GetUsernameList()));
                httpRequest.Headers.Add("token", AccessToken.AccessToken);

                using (var response = httpClient.Send(httpRequest))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // Blocks on the read, because the auto-update timer calls this method
                        // synchronously.
                        var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return Deserialize<AutoUpdateConfiguration>(content);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while checking if token is expired");
            }

            return null;
        }

        /// <summary>
        /// Creates the shared client on first use, with the system default proxy authenticating as
        /// the current user. Later calls return the same instance.
        /// </summary>
        private static HttpClient GetHttpClient()
        {
            if (_httpClient == null)
            {
                var proxy = WebRequest.DefaultWebProxy;
                if (proxy != null)
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                }

                _httpClient = new HttpClient(new HttpClientHandler
                {
                    Proxy = proxy
                });
            }

            return _httpClient;
        }

        /// <summary>
        /// Sends a GET request and deserializes a success response. Any non-success status or
        /// exception gives default(T).
        /// </summary>
        private T Get<T>(string url)
        {
            var httpClient = GetHttpClient();
            try
            {
                _logger.LogInformation("Request to url {url}", url);

                using var response = httpClient.GetAsync(url).GetAwaiter().GetResult();

                _logger.LogInformation("Request to url {url} returned {statuscode}", url, response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    _logger.LogInformation("Received: {content}", content);
                    return Deserialize<T>(content);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while getting data");
            }

            return default;
        }
    }
}
