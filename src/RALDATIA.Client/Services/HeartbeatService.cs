/*
 * Runs as a hosted background service that reports the user's desktop session to the server at a
 * fixed interval. It waits until the configuration service has loaded a configuration and starts
 * the session. On each pass it then asks the status service whether the session is active. A
 * change in activity sends a sign-out or sign-in event, and an unchanged active session sends a
 * heartbeat; both cases also send the device probes. An unchanged inactive session sends nothing.
 * The application state returned by sign-in or heartbeat is published after each pass.
 */
using RALDATIA.Client.Probes;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RALDATIA.Client.Services
{
    public class HeartbeatService : BackgroundService
    {
        private readonly ILogger<HeartbeatService> _logger;
        private readonly IVirtualDesktopStatusService _virtualDesktopStatusService;
        private readonly IConfigurationService _configurationService;
        private readonly IEventSenderService _eventSender;
        private readonly ISessionService _sessionService;
        private readonly IApplicationStateService _applicationStateService;


        public HeartbeatService(
            ILogger<HeartbeatService> logger,
            IVirtualDesktopFactory virtualDesktopFactory,
            IConfigurationService configurationService,
            IEventSenderService eventSender,
            ISessionService sessionService,
            IApplicationStateService applicationStateService)
        {
            _logger = logger;
            // The status service is chosen once here, so a session whose desktop type changes
            // while the process runs keeps the first choice.
            _virtualDesktopStatusService = virtualDesktopFactory.GetService();
            _configurationService = configurationService;
            _eventSender = eventSender;
            _sessionService = sessionService;
            _applicationStateService = applicationStateService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Initializing HeartbeatService...");
            ApplicationState applicationState = ApplicationState.Initializing;
            _applicationStateService.SetApplicationState(applicationState);

            // Waits, polling every 10 ms, until the configuration has loaded or the service stops.
            while (!_configurationService.InitializationSucceeded)
            {
                await Task.Delay(10, stoppingToken);
            }

            // Starting at false makes the first active pass count as a change, so that pass signs
            // in instead of sending a heartbeat.
            bool lastIsActive = false;
            _logger.LogInformation("Starting HeartbeatService with ProcessSessionId {processSessionId}", Process.GetCurrentProcess().SessionId);
            await _sessionService.StartSessionAsync();
            while (!stoppingToken.IsCancellationRequested)
            {
                // The interval is read on every pass, so a new configuration changes it from the
                // next wait on. 60 seconds is used when the configuration or its application
                // settings are missing.
                int heartBeatTimeout = _configurationService?.Configuration?.ApplicationSettings?.EventSettings.HeartBeatTimeout ?? 60;
                try
                {
                    _logger.LogInformation("Current ProcessSessionId is {processSessionId}", Process.GetCurrentProcess().SessionId);
                    _logger.LogInformation("Running on {virtualDesktop}", _virtualDesktopStatusService.Name);
                    var isActive = _virtualDesktopStatusService.IsActive();
                    if (isActive != lastIsActive)
                    {
                        if (!isActive)
                        {
                            _eventSender.SendSignOutEvent();
                        }
                        else
                        {
                            applicationState = await _eventSender.SendSignInAsync(default);
                        }
                        lastIsActive = isActive;
                        await _sessionService.SendDeviceProbesAsync();
                    }
                    else
                    {
                        if (isActive)
                        {
                            applicationState = await _eventSender.SendHeartBeatAsync(stoppingToken);
                            await _sessionService.SendDeviceProbesAsync();
                        }
                        else
                        {
                            _logger.LogInformation("Not sending an heartbeat because the app is inactive.");
                        }
                    }

                    // Sign-out leaves applicationState unchanged. After a sign-out or an inactive
                    // pass, the last state from sign-in or heartbeat is published again.
                    _applicationStateService.SetApplicationState(applicationState);
                }
                catch (Exception ex)
                {
                    // A failed pass is only logged; the loop still waits and tries again.
                    _logger.LogError(ex, "Exception in Heartbeat service.");
                }

                // The delay ends when the service stops, so shutdown does not wait for the interval.
                await Task.Delay(TimeSpan.FromSeconds(heartBeatTimeout), stoppingToken);
            }
        }
    }
}
