/*
 * Sends session events to the server and turns each reply into an application state, which it
 * publishes through the application-state service. Every asynchronous send goes through
 * SendEventAsync, which lets one send run at a time, drops heartbeats within 15 seconds of a
 * sign-in or unlock, and retries network failures. The synchronous sign-out is sent at most once
 * until the next SendSignInAsync, and it does not change the state.
 */
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace RALDATIA.Shared.Services
{
    public class EventSenderService : IEventSenderService
    {
        private readonly ILogger<EventSenderService> _logger;
        private readonly ICommunicationService _communicationService;
        private readonly IConfigurationService _configurationService;
        private readonly IApplicationStateService _applicationStateService;

        /// <summary>
        /// SendEventAsync sets this before any check, so it names the last event requested there
        /// even if it was dropped, filtered or failed. SendSignOutEvent sets it only after a
        /// successful send.
        /// </summary>
        public Event LastEvent { get; private set; }

        /// <summary>
        /// Lets one send run at a time across all callers.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);
        /// <summary>
        /// UTC time of the last Unlock or SignIn that got the semaphore.
        /// </summary>
        private DateTime? _lastUnlockEvent;
        /// <summary>
        /// Set after a successful synchronous sign-out and cleared by SendSignInAsync. It stops a
        /// second sign-out from being sent.
        /// </summary>
        private bool _signoutEventWasSent;

        public EventSenderService(
            ILogger<EventSenderService> logger,
            ICommunicationService communicationService,
            IConfigurationService configurationService,
            IApplicationStateService applicationStateService)
        {
            _logger = logger;
            _communicationService = communicationService;
            _configurationService = configurationService;
            _applicationStateService = applicationStateService;
        }

        public Task<ApplicationState> SendSignInAsync(CancellationToken cancellationToken = default)
        {
            // Cleared before the send, so a later sign-out can go out even if this sign-in fails.
            _signoutEventWasSent = false;
            return SendEventAsync(Event.SignIn, cancellationToken);
        }

        public ApplicationState SendSignOutEvent()
        {
            if (_signoutEventWasSent)
            {
                return _applicationStateService.CurrentApplicationState;
            }

            // An empty URL means no configuration has arrived yet. Nothing is sent and the flag
            // stays false, so a later call can try again.
            if (string.IsNullOrEmpty(_configurationService.Url))
            {
                _logger.LogWarning("Configuration was never received, so sending an sign out event is not possible.");
                return _applicationStateService.CurrentApplicationState;
            }

            try
            {
                _communicationService.SendEvent(Event.SignOut);
                LastEvent = Event.SignOut;
                _signoutEventWasSent = true;
                return _applicationStateService.CurrentApplicationState;
            }
            catch (Exception ex)
            {
                // On failure the flag stays false, so the next call tries to send again.
                _logger.LogError(ex, "An error occurred during signout");
                return _applicationStateService.CurrentApplicationState;
            }

        }
        public Task<ApplicationState> SendHeartBeatAsync(CancellationToken cancellationToken = default)
        {
            return SendEventAsync(Event.Heartbeat, cancellationToken);
        }
        public async Task<ApplicationState> SendLockAsync(Event @event, CancellationToken cancellationToken = default)
        {
            // Only Lock or SignOut pass. Any other value is logged and the current state is
            // returned unchanged. A SignOut sent this way takes the normal path and ignores the
            // sign-out flag.
            if (@event != Event.Lock && @event != Event.SignOut)
            {
                _logger.LogError("Unexpected lock event value {event}", @event);
                return _applicationStateService.CurrentApplicationState;
            }
            return await SendEventAsync(@event, cancellationToken);
        }
        public async Task<ApplicationState> SendUnlockAsync(Event @event, CancellationToken cancellationToken = default)
        {
            // Only Unlock or SignIn pass, and both of them start the 15-second heartbeat quiet
            // period.
            if (@event != Event.Unlock && @event != Event.SignIn)
            {
                _logger.LogError("Unexpected unlock event value {event}", @event);
                return _applicationStateService.CurrentApplicationState;
            }
            return await SendEventAsync(@event, cancellationToken);
        }

        public Task<ApplicationState> SendShowMeAsync(CancellationToken cancellationToken = default)
        {
            return SendEventAsync(Event.ShowMe, cancellationToken);
        }

        public Task<ApplicationState> SendHideMeAsync(CancellationToken cancellationToken = default)
        {
            return SendEventAsync(Event.HideMe, cancellationToken);
        }

        public Task<ApplicationState> SendShowCodeAsync(CancellationToken cancellationToken = default)
        {
            return SendEventAsync(Event.ShowCode, cancellationToken);
        }

        private async Task<ApplicationState> SendEventAsync(Event @event, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("SendEventAsync: {eventType} at {time}", @event, DateTime.UtcNow.ToLongTimeString());

            LastEvent = @event;

            // A token that is already cancelled marks the app as Terminating instead of sending
            // anything.
            if (cancellationToken.IsCancellationRequested)
            {
                _applicationStateService.SetApplicationState(ApplicationState.Terminating);
                return ApplicationState.Terminating;
            };

            var waitTime = 60;
            // Waits up to 15 seconds (60 / 4). If cancellation happens during the wait, WaitAsync
            // throws OperationCanceledException to the caller.
            var enteredSemaphore = await _semaphore.WaitAsync(TimeSpan.FromSeconds(waitTime / 4), cancellationToken);
            if (!enteredSemaphore)
            {
                // On a timeout nothing is sent and the state is left as it was.
                _logger.LogWarning("SendEventAsync failed to get semaphore within time.");
                return _applicationStateService.CurrentApplicationState;
            }

            // Stays Error if the event is filtered out by FireOn or no send gets a reply.
            var updatedApplicationState = ApplicationState.Error;
            try
            {
                if (@event == Event.Unlock || @event == Event.SignIn)
                {
                    _lastUnlockEvent = DateTime.UtcNow;
                }
                // Example: after an unlock at t=0, a heartbeat at t=10s is dropped and the state
                // is set to Running, while one at t=16s is sent. Only heartbeats are dropped.
                if (_lastUnlockEvent?.AddSeconds(15) > DateTime.UtcNow && @event == Event.Heartbeat)
                {
                    _logger.LogWarning("SendEventAsync: ate the heartbeat because it was to close to the signin/unlock event.");
                    _applicationStateService.SetApplicationState(ApplicationState.Running);
                    return ApplicationState.Running;
                }

                var sendAttempts = 0;
                bool resendEvent;
                do
                {
                    resendEvent = false;

                    // Heartbeats are always sent. Other events are sent only if the current
                    // configuration lists them in FireOn, and a missing configuration counts as
                    // not listed.
                    if (@event == Event.Heartbeat ||
                        _configurationService.Configuration?.ApplicationSettings?.EventSettings?.FireOn?.Any(item => item == @event) == true)
                    {
                        try
                        {
                            var eventResponse = await _communicationService.SendEventAsync(@event, cancellationToken);

                            // OK sets Running and applies the configuration returned with the
                            // reply. Unauthorized gives Remote for the NO_WIFI_MATCH error and
                            // NotAuthorized otherwise. Any other status gives Error.
                            switch (eventResponse.StatusCode)
                            {
                                case System.Net.HttpStatusCode.OK:
                                    updatedApplicationState = ApplicationState.Running;
                                    _configurationService.UpdateConfiguration(eventResponse.Configuration);
                                    break;
                                case System.Net.HttpStatusCode.Unauthorized:
                                    if (eventResponse.Error?.Message == "NO_WIFI_MATCH")
                                    {
                                        updatedApplicationState = ApplicationState.Remote;
                                    }
                                    else
                                    {
                                        updatedApplicationState = ApplicationState.NotAuthorized;
                                    }
                                    break;
                                default:
                                    updatedApplicationState = ApplicationState.Error;
                                    break;
                            }
                        }
                        catch (HttpRequestException ex)
                        {
                            _logger.LogError(ex, "SendEventAsync: HttpRequestException");
                            // Resent at most twice, a second apart, so an unreachable server
                            // neither spins nor keeps the semaphore; then the state is Error.
                            resendEvent = ++sendAttempts < 3;
                            if (resendEvent)
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Other exceptions are not retried and leave the state as Error.
                            _logger.LogError(ex, "SendEventAsync: General exception");
                        }
                    }
                } while (resendEvent && !cancellationToken.IsCancellationRequested);
            }
            finally
            {
                if (enteredSemaphore)
                {
                    _semaphore.Release();
                }
            }

            // Runs after the semaphore is released. SetApplicationState raises its event only when
            // the state actually differs.
            _applicationStateService.SetApplicationState(updatedApplicationState);

            return updatedApplicationState;
        }
    }
}
