/*
 * Hosts an embedded WebView2 browser and hands values set from outside the window (access token,
 * username list, last tray event) to the loaded page through its localStorage. The same three
 * writes run on content loading, on navigation completion and in a binding SourceUpdated handler,
 * so the page gets the latest values on each load. Window moves and resizes store position and
 * state in the current user's registry for the next show, and minimizing closes the window
 * instead.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using Microsoft.Win32;
using RALDATIA.Shared;

namespace RALDATIA.ClientBrowser;

public partial class MainWindow : Window
{
    /// <summary>
    /// Written into the page's localStorage on each content load and navigation; a null value is
    /// written as an empty string by JsString.
    /// </summary>
    public string? AccessToken { get; set; }
    public string? UsernameList { get; set; }

    /// <summary>
    /// Optional: every log call uses ?., so leaving this null turns logging off without errors.
    /// </summary>
    public ILogger<MainWindow>? Logger { get; internal set; }
    public bool DevToolsEnabled { get; internal set; }
    public bool TitleBarLogEnabled { get; internal set; }

    /// <summary>
    /// Starts empty, so a page loaded before any request still finds a string value under its
    /// localStorage key.
    /// </summary>
    public string LastTrayAppEvent { get; internal set; } = string.Empty;

    public MainWindow()
    {
        InitializeComponent();

        StateChanged += MainWindow_StateChanged;
        SizeChanged += MainWindow_SizeChanged;
        LocationChanged += MainWindow_LocationChanged;

        // WebView2 keeps its profile in this folder, and the creation properties only apply if set
        // before the core is initialized, hence this is done in the constructor.
        Directory.CreateDirectory(GarleVikEnvironment.AppDataFolder);
        // ??= keeps any creation properties already supplied from XAML and only creates them when
        // absent.
        webBrowser.CreationProperties ??= new();
        webBrowser.CreationProperties.UserDataFolder = GarleVikEnvironment.AppDataFolder;

        webBrowser.NavigationCompleted += WebBrowser_NavigationCompleted;
        webBrowser.CoreWebView2InitializationCompleted += WebBrowser_CoreWebView2InitializationCompleted;
        webBrowser.ContentLoading += WebBrowser_ContentLoading;
    }

    /// <summary>
    /// JSON serialization turns the value into one quoted and escaped string literal that can be
    /// pasted into script text, e.g. a value with a double quote comes out with it escaped as \",
    /// and null becomes the empty literal "".
    /// </summary>
    private static string JsString(string? value)
    {
        return JsonSerializer.Serialize(value ?? string.Empty);
    }

    private void WebBrowser_ContentLoading(object? sender, CoreWebView2ContentLoadingEventArgs e)
    {
        try
        {
            Logger?.LogInformation("Content loading in web view");
            // InvokeAsync queues the script on the UI thread and is not awaited, so failures
            // inside ExecuteScriptAsync end up in the returned tasks and are not caught by the
            // catch below.
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('trayappEvent'," + JsString(LastTrayAppEvent) + ");"));
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('accessTokenGarleVikClient'," + JsString(AccessToken) + ");"));
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('trayappUsernameList'," + JsString(UsernameList) + ");"));
            Logger?.LogInformation("Stored data in localStorage");
            // With title logging on, the title shows the current URL instead of the title sent in
            // the last request.
            if (TitleBarLogEnabled)
            {
                Title = webBrowser.Source.ToString();
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Could not set the local storage.");
        }
    }

    /// <summary>
    /// Logs both event sources, then repeats the same localStorage writes and title update as
    /// NavigationCompleted.
    /// </summary>
    private void WebBrowser_SourceUpdated(object sender, DataTransferEventArgs e)
    {
        Logger?.LogInformation("SourceUpdated to {source} {originalSource}", e.Source, e.OriginalSource);

        try
        {
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('trayappEvent'," + JsString(LastTrayAppEvent) + ");"));
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('accessTokenGarleVikClient'," + JsString(AccessToken) + ");"));
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('trayappUsernameList'," + JsString(UsernameList) + ");"));
            if (TitleBarLogEnabled)
            {
                Title = webBrowser.Source.ToString();
                Logger?.LogInformation("Navigated to {webBrowserSource}", webBrowser.Source);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Could not set the access token.");
        }
    }

    private void WebBrowser_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        // DevToolsEnabled is read only here, so it has to be set before core initialization
        // finishes to take effect.
        webBrowser.CoreWebView2.Settings.AreDevToolsEnabled = DevToolsEnabled;
    }

    private void MainWindow_LocationChanged(object? sender, EventArgs e)
    {
        StorePosition();
    }

    private void MainWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        StorePosition();
    }

    /// <summary>
    /// Only Maximized and Normal are recorded; a minimized window leaves the stored values as they
    /// were. In the maximized case only the flag changes, so the last normal bounds stay stored and
    /// are used again once the flag is 0. Left and Top at -10 or below are stored as 0: Left -8 is
    /// kept, Left -200 becomes 0.
    /// </summary>
    private void StorePosition()
    {
        if (WindowState == WindowState.Maximized)
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Maximized", 1);

        }
        else if (WindowState == WindowState.Normal)
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Maximized", 0);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Left", Left > -10 ? Left : 0);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Top", Top > -10 ? Top : 0);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Width", Width);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\BelveLia\\GarleVik\\ClientBrowser", "Height", Height);
        }
    }

    /// <summary>
    /// Minimizing is turned into closing, so the window is never left in the minimized state.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            Logger?.LogInformation("Minimizing browser window and terminating app.");
            Close();
        }
    }

    /// <summary>
    /// Runs whether or not the navigation succeeded, since e.IsSuccess is not checked.
    /// </summary>
    private void WebBrowser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        try
        {
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('trayappEvent'," + JsString(LastTrayAppEvent) + ");"));
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('accessTokenGarleVikClient'," + JsString(AccessToken) + ");"));
            this.Dispatcher.InvokeAsync(() => webBrowser.ExecuteScriptAsync("localStorage.setItem('trayappUsernameList'," + JsString(UsernameList) + ");"));
            if (TitleBarLogEnabled)
            {
                Title = webBrowser.Source.ToString();
                Logger?.LogInformation("Navigated to {webBrowserSource}", webBrowser.Source);
            }
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Could not set the access token.");
        }
    }
}
