/*
 * A hosted service that checks for a newer installer on a timer and downloads it into the app
 * update folder. Each check asks the communication service for the auto-update configuration and
 * compares the running file version with the latest and minimum versions. Results are shared
 * through static state: UpdateRequired, and the install path that UpdateAvailable derives from.
 * ExecuteInstall runs that MSI through msiexec, so call it only after UpdateAvailable turns true.
 */
using RALDATIA.Shared;
using RALDATIA.Shared.Domain.AutoUpdate;
using RALDATIA.Shared.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RALDATIA.Client.Settings;

namespace RALDATIA.Client.Services
{
    class AutoUpdateService : IHostedService, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<AutoUpdateService> _logger;
        private readonly LocalSettings _localSettings;
        /// <summary>
        /// Reassigned by every check that gets as far as the version comparison.
        /// </summary>
        public static bool UpdateRequired { get; set; } = false;
        /// <summary>
        /// Assigned only after a download completes, so UpdateAvailable turns true only for a file
        /// that is fully on disk. No code in this class clears it.
        /// </summary>
        private static string _installFile = string.Empty;
        public static bool UpdateAvailable => !string.IsNullOrEmpty(_installFile);
        Timer _timer;

        public AutoUpdateService(IServiceProvider serviceProvider,
            ILogger<AutoUpdateService> logger, IOptions<LocalSettings> localSettings)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _localSettings = localSettings.Value;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // A null setting falls back to a four-hour interval.
            var updateInterval = _localSettings.ApplicationUpdateInterval ?? TimeSpan.FromHours(4);
            // A zero due time runs the first check immediately on a thread-pool thread, then
            // repeats at the interval.
            _timer = new Timer(CheckAutoUpdate, null, TimeSpan.Zero, updateInterval);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops further callbacks but keeps the timer object, which Dispose releases.
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts msiexec with /i on the downloaded file. The path is quoted because the MSI name
        /// contains spaces. The method does not wait for the installer to finish.
        /// </summary>
        public static void ExecuteInstall()
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/i \"" + _installFile + "\" ",
                CreateNoWindow = false,
                UseShellExecute = true
            };
            using Process process = new Process();
            process.StartInfo = processStartInfo;
            process.Start();
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// The timer callback is async void, so every exception is caught here. Anything escaping
        /// it could not be observed by a caller.
        /// </summary>
        private async void CheckAutoUpdate(object state)
        {
            try
            {
                var communicationService = _serviceProvider.GetRequiredService<ICommunicationService>();
                // Returns null when no configuration is loaded or the request fails. The check
                // then ends silently.
                var autoUpdateConfiguration = communicationService.CheckForUpdates(_localSettings.AlternativeUpdateDomain);
                if (autoUpdateConfiguration == null)
                {
                    return;
                }

                if (!autoUpdateConfiguration.AutoUpdate)
                {
                    _logger.LogInformation(@"Auto update is turned off for this customer.");
                    return;
                }

                var currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion; //3.2.0.8
                if (currentVersion == autoUpdateConfiguration.LatestVersion)
                {
                    _logger.LogInformation(@"The application is up to date.");
                    return;
                }

                // This only logs. The flow goes on to download the latest installer.
                if (currentVersion == autoUpdateConfiguration.MinRequiredVersion)
                {
                    _logger.LogInformation(@"The application has the minimum required version.");
                }

                if (string.IsNullOrEmpty(autoUpdateConfiguration.LatestVersion)
                    || !Regex.IsMatch(autoUpdateConfiguration.LatestVersion, @"^[0-9A-Za-z.\-]+$"))
                {
                    _logger.LogWarning(@"Received an invalid latest version.");
                    return;
                }

                UpdateRequired = IsUpdateRequired(currentVersion, autoUpdateConfiguration.MinRequiredVersion);
                var msiFile = "Garlevik for Desktop " + autoUpdateConfiguration.LatestVersion + ".msi";

                // If the download throws, the catch below runs and _installFile keeps its earlier
                // value.
                await DownloadFileAsync(msiFile);
                _installFile = Path.Combine(GarleVikEnvironment.AppUpdateFolder, msiFile);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Error during auto update");
            }
        }

        private bool IsUpdateRequired(string currentVersion, string minRequiredVersion)
        {
            string[] versionTokens = currentVersion.Split('.');
            string[] minRequiredVersionTokens = minRequiredVersion?.Split('.') ?? [];
            // The bound drops the last token of the current version and never reads past the end
            // of the minimum version.
            for (int i = 0; i < Math.Min(versionTokens.Length - 1, minRequiredVersionTokens.Length); i++)
            {
                //Because beta version is 3.5.1.31.1, if update required the last one is not checked.
                int versionPart = int.Parse(versionTokens[i]);
                int minRequiredPart = int.Parse(minRequiredVersionTokens[i]);
                if (versionPart < minRequiredPart)
                {
                    return true;
                }

                if (versionPart > minRequiredPart)
                {
                    return false;
                }
            }

            return false;
        }

        private static async Task DownloadFileAsync(string msiFile)
        {
            // The MSI name contains spaces, which are encoded as %20 for the URL.
            string url = ("https://updates.vendor.example/download/latest/" + msiFile).Replace(" ", "%20");

            string downloadPath = Path.Combine(GarleVikEnvironment.AppUpdateFolder, msiFile);
            // An existing file counts as already downloaded. Only a completed copy ever gets this
            // name, so the check is enough.
            if (File.Exists(downloadPath))
            {
                return;
            }

            using HttpClient client = new HttpClient();
            using HttpResponseMessage response = await client.GetAsync(url);
            // A non-success status throws here, before any file is created.
            response.EnsureSuccessStatusCode();
            Directory.CreateDirectory(GarleVikEnvironment.AppUpdateFolder);
            // Written under another name first, so that a cut-off download is never taken as the installer.
            await using (var fileStream = new FileStream(downloadPath + ".part", FileMode.Create))
            {
                await response.Content.CopyToAsync(fileStream);
            }
            // Overwrite is allowed, so a leftover file with the final name does not block the
            // rename.
            File.Move(downloadPath + ".part", downloadPath, true);
        }
    }
}
