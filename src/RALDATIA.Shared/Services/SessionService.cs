/*
 * Keeps the server session id and the application state, and sends device probes under that
 * session at a limited rate. The id is stored through IApplicationStorage, so a restart reuses it.
 * It is fetched from the API when missing, or after the server answers a probe send with 404. A
 * state change raises ApplicationStateChanged for other services that hold this instance through
 * IApplicationStateService.
 */
using System;
using System.Threading.Tasks;
using RALDATIA.Shared.Api;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Logging;

namespace RALDATIA.Shared.Services
{
    public class SessionService : ISessionService, IApplicationStateService
    {
        private readonly ILogger<SessionService> _logger;
        private readonly IApiService _apiService;
        private readonly IDeviceService _deviceService;
        private readonly IUsernameService _usernameService;
        private readonly IApplicationStorage _applicationStorage;
        /// <summary>
        /// Minimum spacing between probe sends, taken from the constructor and 900 seconds by
        /// default.
        /// </summary>
        private readonly int _probeIntervalInSeconds = 0;

        private DateTimeOffset _lastProbeSendTime = DateTimeOffset.MinValue;
        private ApplicationState _applicationState;
        /// <summary>
        /// The values last sent, compared against new readings so that unchanged probes can be
        /// skipped.
        /// </summary>
        private DeviceProbeValues _deviceProbeValues = new DeviceProbeValues();
        private Guid _sessionId = Guid.Empty;

        public event EventHandler<ApplicationState> ApplicationStateChanged;

        public SessionService(IApiService apiService, IDeviceService deviceService, ILogger<SessionService> logger,
            IUsernameService usernameService, IApplicationStorage applicationStorage, int intervalInSeconds = 900)
        {
            _apiService = apiService;
            _deviceService = deviceService;
            _logger = logger;
            _usernameService = usernameService;
            _applicationStorage = applicationStorage;
            // Backdated by one interval so the first call may send. Example with 900 s: the last
            // send counts as 900 s ago, and NotYetAllowedToSendDeviceProbes is false.
            _lastProbeSendTime = DateTime.UtcNow.AddSeconds(-1 * intervalInSeconds);
            _probeIntervalInSeconds = intervalInSeconds;
        }

        /// <summary>
        /// Guid.Empty marks that there is no session.
        /// </summary>
        public bool InvalidSession => _sessionId == Guid.Empty;

        public bool NotYetAllowedToSendDeviceProbes => _lastProbeSendTime.AddSeconds(_probeIntervalInSeconds) > DateTimeOffset.UtcNow;

        public ApplicationState CurrentApplicationState
        {
            get
            {
                return _applicationState;
            }
        }

        public async Task StartSessionAsync()
        {
            var sessionIdValue = _applicationStorage.GetValue("SessionId");
            if (!string.IsNullOrEmpty(sessionIdValue))
            {
                // A stored value that fails to parse sets the id to Guid.Empty, so a new session
                // is requested below.
                Guid.TryParse(sessionIdValue, out _sessionId);
            }
            if (InvalidSession)
            {
                var sessionResponse = await _apiService.GetSessionIdAsync(_usernameService.GetUsernames());
                // Only status 200 is accepted, and the response is then cast to
                // SessionUserResponse. Any other status logs a warning, stores nothing and leaves
                // the session invalid.
                if (sessionResponse.HttpStatusCode == 200)
                {
                    _sessionId = (sessionResponse as SessionUserResponse)!.SessionId;
                    _applicationStorage.SetValue("SessionId", _sessionId.ToString());
                }
                else
                {
                    _logger.LogWarning("GetSessionId was unsuccessful: {message} ({status}",
                        sessionResponse.Message, sessionResponse.Status);
                    return;
                }
            }
            _logger.LogInformation("Session started with id: {sessionId}", _sessionId);
        }

        public async Task SendDeviceProbesAsync()
        {
            // Without a session, a new one is tried at most once per interval. Example with 900 s:
            // after a failed attempt at t=0, calls until t=900 return here.
            if (InvalidSession && NotYetAllowedToSendDeviceProbes)
            {
                _logger.LogDebug(
                    "Session ID is not set and last probe send time is within {interval} minutes, skipping send.",
                    _probeIntervalInSeconds / 60);
                return;
            }
            else if (InvalidSession)
            {
                _logger.LogDebug("Session ID is not set, retrieving new session ID.");
                await this.StartSessionAsync();
                if (InvalidSession)
                {
                    _logger.LogWarning("Session ID is still invalid after starting session, cannot send device probes.");
                    _lastProbeSendTime = DateTimeOffset.UtcNow; // Update last send time to avoid frequent retries
                    return;
                }
            }

            var deviceProbes = _deviceService.GetDeviceProbeValues();
            // DeviceProbeValues compares by content, so unchanged probes wait for the interval.
            if (deviceProbes == _deviceProbeValues && NotYetAllowedToSendDeviceProbes)
            {
                _logger.LogInformation("No changes detected in device probes, skipping send.");
                return;
            }
            _logger.LogInformation("Sending device probes to server. {@deviceProbes}", deviceProbes);
            var deviceProbeResponse = await _apiService.SendDeviceProbesAsync( _sessionId,
                new DeviceProbe
                {
                    Probes = deviceProbes
                });
            // The time and values are recorded whatever the reply, so a failed send waits a full
            // interval unless the values change.
            _lastProbeSendTime = DateTime.UtcNow;
            _deviceProbeValues = deviceProbes;

            // A 404 means the session expired. The stored id is cleared and a new session started
            // at once, but these probes are not resent.
            if (deviceProbeResponse != null && deviceProbeResponse.HttpStatusCode == 404)
            {
                _logger.LogWarning("Session is expired, refreshing session. {response}", deviceProbeResponse);
                _sessionId = Guid.Empty;
                _applicationStorage.SetValue("SessionId", string.Empty);
                await StartSessionAsync();
            }
        }

        public void SetApplicationState(ApplicationState applicationState)
        {
            // The event fires only on a real change and runs synchronously on the caller's thread,
            // so handlers delay the caller.
            if (_applicationState != applicationState)
            {
                _logger.LogInformation("Application state has changed to: {applicationState}", applicationState);
                _applicationState = applicationState;
                ApplicationStateChanged?.Invoke(this, applicationState);
            }
        }
    }
}
