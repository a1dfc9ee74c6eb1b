/*
 * Applies a request from another process to the single main window on the UI thread: it copies
 * title, token, username list and tray event, decides whether to navigate, then sizes, places and
 * brings the window forward. Size and placement come from the registry values MainWindow stores on
 * move and resize, with the request's size as fallback. A static field keeps the last URL actually
 * loaded, and the navigation rules compare each new URL against it. Process returns true only when
 * the request carries a URL.
 */
using RALDATIA.ClientBrowser.Interfaces;
using RALDATIA.Shared.InterProcess;
using Microsoft.Extensions.Logging;
using System.Windows;
using Microsoft.Win32;

namespace RALDATIA.ClientBrowser.Services;

public class InterProcessService : IInterProcessService
{
    private readonly IWindowsHelper _windowsHelper;
    private readonly ILogger<InterProcessService> _logger;

    /// <summary>
    /// Static, so it is shared by all instances and lives as long as the process; null until the
    /// first navigation.
    /// </summary>
    private static Uri? _url;

    public InterProcessService(IWindowsHelper windowsHelper, ILogger<InterProcessService> logger)
    {
        _windowsHelper = windowsHelper;
        _logger = logger;
    }

    public bool Process(InterProcesArgs interProcesArgs)
    {
        _logger.LogInformation("Received arguments: {url}", interProcesArgs.Url);

        // Dispatcher.Invoke blocks the calling thread until the UI thread has run the lambda, then
        // returns its bool; exceptions thrown inside are rethrown to the caller.
        return Application.Current.Dispatcher.Invoke(() =>
        {
            // Requires the application's main window to be a MainWindow; otherwise the
            // null-forgiven value is null and reading webBrowser throws.
            var mainWindow = (Application.Current.MainWindow as MainWindow)!;
            var webBrowser = mainWindow.webBrowser;

            // These values are updated even when the URL is empty and false is returned.
            mainWindow.Title = interProcesArgs.Title;
            mainWindow.AccessToken = interProcesArgs.AccessToken ?? string.Empty;
            mainWindow.UsernameList = interProcesArgs.UsernameList ?? string.Empty;
            mainWindow.LastTrayAppEvent = interProcesArgs.LastTrayAppEvent ?? string.Empty;

            if (!string.IsNullOrEmpty(interProcesArgs.Url))
            {
                // A relative or malformed URL makes the Uri constructor throw, which is not caught
                // here and reaches the caller through Invoke.
                var url = new Uri(interProcesArgs.Url);

                // Navigates only on the first request, when laptop/non-laptop paths switch, when
                // going from the root to a path containing /floor, when the client form is
                // requested on a TOTP path, when leaving a TOTP path, or when the query changes
                // and the new one contains "unique". For example, from /laptop/a to /laptop/b with
                // the same query the page stays; from /laptop/a to /desk it reloads.
                if (_url == null ||
                    IsLaptopUrl(_url.AbsolutePath) != IsLaptopUrl(url.AbsolutePath) ||
                    (_url.AbsolutePath == "/" && url.AbsolutePath.Contains("/floor")) ||
                    (interProcesArgs.ShowClientForm && IsTOTPUrl(url.AbsolutePath)) ||
                    (IsTOTPUrl(_url.AbsolutePath) && !IsTOTPUrl(url.AbsolutePath)) ||
                    (url.Query != _url.Query && url.Query.Contains("unique")))
                {
                    webBrowser.Source = url;
                    // Updated only when navigating, so later comparisons are against the page last
                    // loaded, not the last URL requested.
                    _url = url;
                }

                // Request size applied first; the registry branch below may replace it.
                mainWindow.Width = interProcesArgs.Width;
                mainWindow.Height = interProcesArgs.Height;
                // CanMinimize blocks resizing but still allows minimizing, which MainWindow turns
                // into closing.
                mainWindow.ResizeMode = interProcesArgs.Resizable ? ResizeMode.CanResize : ResizeMode.CanMinimize;

                _logger.LogInformation("Show window with url: {url}", interProcesArgs.Url);

                if (mainWindow.TitleBarLogEnabled)
                {
                    mainWindow.Title = interProcesArgs.Url;
                }

                try
                {
                    // A missing key (null) or value yields -1, which takes the centered default branch.
                    var browserWindowMaximized = Convert.ToInt32(Registry.GetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Maximized", -1) ?? -1);
                    if (browserWindowMaximized == 1)
                    {
                        mainWindow.WindowState = WindowState.Maximized;
                    }
                    else if (browserWindowMaximized == 0)
                    {
                        mainWindow.WindowState = WindowState.Normal;

                        mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        // Non-integer values such as these doubles are stored by Registry.SetValue
                        // as text and parsed back here; a parse failure jumps to the catch,
                        // leaving whatever was set before it.
                        mainWindow.Left = Convert.ToDouble(Registry.GetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Left", 0d));
                        mainWindow.Top = Convert.ToDouble(Registry.GetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Top", 0d));
                        mainWindow.Width = Convert.ToDouble(Registry.GetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Width", interProcesArgs.Width));
                        mainWindow.Height = Convert.ToDouble(Registry.GetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Height", interProcesArgs.Height));
                    }
                    else
                    {
                        mainWindow.WindowState = WindowState.Normal;
                        mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        mainWindow.Height = interProcesArgs.Height;
                        mainWindow.Width = interProcesArgs.Width;
                    }


                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "An exception occured while starting browser");
                }

                // Show makes the window visible on the first request, and Activate plus the helper
                // try to move it in front of other applications' windows.
                mainWindow.Show();
                mainWindow.Activate();
                _windowsHelper.BringWindowToForeground(mainWindow);
                _logger.LogInformation("Bring window to foreground");
                return true;
            }

            return false;
        });
    }

    public void Exit()
    {
        // Does nothing if the main window is not a MainWindow.
        Application.Current.Dispatcher.Invoke(() => (Application.Current.MainWindow as MainWindow)?.Close());
    }


    private static bool IsLaptopUrl(string url)
    {
        // Matches anywhere in the path and is case-sensitive, unlike IsTOTPUrl.
        return url.Contains("/laptop/");
    }

    private static bool IsTOTPUrl(string url)
    {
        // Case-insensitive under the current culture, so "/TOTP" and "/totp" both match.
        return url.Contains("totp", StringComparison.CurrentCultureIgnoreCase);
    }
}
