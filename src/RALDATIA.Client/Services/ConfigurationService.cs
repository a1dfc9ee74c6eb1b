/*
 * Loads the client's domain configuration and keeps it together with the event URL and the domain
 * derived from it. InitializeConfiguration first obtains a configuration URL. That URL is either
 * the local alternative setting or one picked from the organizations returned for the user's
 * names. It then downloads and validates the configuration, retrying until one is accepted or the
 * token is cancelled. Each accepted configuration updates the API service's domain and raises
 * ConfigurationUpdated. The waits in both retry loops share one growing delay factor, so they back
 * off together up to a 60 second cap.
 */
using RALDATIA.Client.Properties;
using RALDATIA.Client.Settings;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Extensions;
using RALDATIA.Shared.Infrastructure.Exceptions;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RALDATIA.Client.Services
{
    public class ConfigurationService : IConfigurationService
    {
        /// <summary>
        /// Stays null until UpdateConfiguration accepts a configuration, so Configuration returns
        /// null before initialization succeeds.
        /// </summary>
        private DomainConfiguration _configuration;
        private readonly ILogger<ConfigurationService> _logger;
        private readonly LocalSettings _localSettings;
        private readonly IApiService _apiService;
        private readonly IUsernameService _usernameService;
        private bool _initializationSucceeded;

        private string _url = string.Empty;

        private string _domainUrl = string.Empty;

        /// <summary>
        /// Starts at 1 and is only ever multiplied in Sleep; it is never reset. The backoff built
        /// up while finding an organization therefore carries into the configuration retries.
        /// </summary>
        private float _timeoutFactor = 1f;

        public event EventHandler? ConfigurationUpdated;

        private string _configurationUrl = string.Empty;

        public ConfigurationService(
            ILogger<ConfigurationService> logger,
            IOptions<LocalSettings> localSettings,
            IApiService apiService,
            IUsernameService usernameService)
        {
            _logger = logger;
            _localSettings = localSettings.Value;
            _apiService = apiService;
            _usernameService = usernameService;
        }


        public DomainConfiguration Configuration
        {
            get { return _configuration; }
        }

        public bool InitializationSucceeded
        {
            get { return _initializationSucceeded; }
        }

        public string ConfigurationUrl
        {
            get { return _configurationUrl; }
        }

        public string Url
        {
            get { return _url; }
        }

        public string DomainUrl
        {
            get { return _domainUrl; }
        }

        public async Task InitializeConfiguration(CancellationToken cancellationToken)
        {
            _initializationSucceeded = false;
            string selectedUrl = await GetOrganisationUrlAsync(cancellationToken);

            while (!_initializationSucceeded && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(selectedUrl))
                    {
                        _configurationUrl = selectedUrl;
                        // If the download or validation fails, UpdateConfiguration returns false
                        // and the loop keeps retrying.
                        _initializationSucceeded = UpdateConfiguration(await _apiService.GetConfigurationDataAsync(selectedUrl));
                    }
                }
                catch (InvalidURLException)
                {
                    // An invalid configuration URL is not retried. The user is told to provide a
                    // valid one, and the process exits with code 0.
                    MessageBox.Show(AppResources.ProvideValidConfigurationURL, AppResources.Error);
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Exception during InitializeConfiguration");
                }

                // The wait sits outside the try. A cancellation during it ends the method with a
                // task cancellation exception instead of another pass.
                await Sleep(cancellationToken);

                // An empty URL means no organization was chosen, for example because the dialog
                // was cancelled, so the lookup and possibly the dialog are repeated.
                if (string.IsNullOrWhiteSpace(selectedUrl))
                {
                    selectedUrl = await GetOrganisationUrlAsync(cancellationToken);
                }
            }
        }

        public bool UpdateConfiguration(DomainConfiguration configuration)
        {
            if (Validate(configuration))
            {
                _configuration = configuration;
                // v2Url takes precedence; the older Url is used only when v2Url is null or empty.
                _url = _configuration.ApplicationSettings.EventSettings.v2Url ?? string.Empty;
                if (string.IsNullOrEmpty(_url))
                {
                    _url = _configuration.ApplicationSettings.EventSettings.Url;
                }
                _domainUrl = _url.GetDomainFromUrl();
                _apiService.UpdateDomain(_domainUrl);
                // The event is raised after every field is updated, so handlers see the new
                // configuration, URL and domain.
                ConfigurationUpdated?.Invoke(this, EventArgs.Empty);
                return true;
            }
            return false;
        }

        private bool Validate(DomainConfiguration configuration)
        {
            // Returns true for a null value, meaning an error, after logging the message. The ||
            // chain stops at the first null, so later properties are never read from a null
            // parent.
            bool validationError(object value, string errorMessage)
            {
                if (value == null)
                {
                    _logger.LogError(
                        "Validing configuration throws an error: {errorMessage}",
                        errorMessage);
                    return true;
                }
                return false;
            }

            if (validationError(configuration, AppResources.ConfigurationNotFound) ||
                validationError(configuration.ApplicationSettings, AppResources.ApplicationSettingsNotFound) ||
                validationError(configuration.ApplicationSettings.EventSettings, AppResources.EventSettingsNotFound) ||
                validationError(configuration.ApplicationSettings.TraySettings, AppResources.TraySettingsNotFound) ||
                validationError(configuration.ApplicationSettings.WindowSettings, AppResources.WindowSettingsNotFound))
            {
                return false;
            }

            return true;
        }

        private async Task<string> GetOrganisationUrlAsync(CancellationToken cancellationToken)
        {
            string selectedUrl = string.Empty;
            string? configurationUrl = _localSettings.AlternativeConfigurationUrl;
            // The user names are gathered once and reused for every organization request in the
            // loop below.
            string usernames = string.Join(',', _usernameService.GetUsernames());
            if (string.IsNullOrEmpty(configurationUrl))
            {
                while (string.IsNullOrWhiteSpace(selectedUrl) &&
                        !cancellationToken.IsCancellationRequested)
                {
                    IList<Organization>? organizations = await _apiService.GetOrganizations(usernames);
                    // With several organizations, the user must choose. If the dialog closes
                    // without confirming, an empty URL is returned at once and
                    // InitializeConfiguration handles the retry.
                    if (organizations != null && organizations.Count > 1)
                    {
                        var selectOrganizationWindow = new SelectOrganization();
                        selectOrganizationWindow.Init(organizations);
                        bool? dialogResult = selectOrganizationWindow.ShowDialog();
                        if (!dialogResult.HasValue ||
                            !dialogResult.Value)
                        {
                            return string.Empty;
                        }

                        selectedUrl = selectOrganizationWindow.Organization.TrayConfigUrl;
                    }
                    else if (organizations != null && organizations.Count == 1)
                    {
                        selectedUrl = organizations.Single().TrayConfigUrl;
                    }
                    else
                    {
                        // A null or empty organization list waits with the backoff and then asks
                        // again.
                        await Sleep(cancellationToken);
                    }
                }
            }
            else
            {
                selectedUrl = configurationUrl;
            }

            return selectedUrl;
        }

        private async Task Sleep(CancellationToken cancellationToken)
        {
            // Example with TimeoutSeconds 10 and TimeoutFactor 2: the waits are 10, 20 and 40
            // seconds. Then 80 is capped to 60 and the factor stops growing, so every later wait
            // is 60 seconds.
            float timeout = (_localSettings.TimeoutSeconds * _timeoutFactor);
            if (timeout < 60f)
            {
                _timeoutFactor *= _localSettings.TimeoutFactor;
            }
            else
            {
                timeout = 60f;
            }

            _logger.LogInformation($"Sleep called factor: {timeout}");
            await Task.Delay(TimeSpan.FromSeconds(timeout), cancellationToken);
        }
    }
}
