/*
 * Runs a tray-icon window that follows Windows session, power and configuration events, reports
 * them through the event sender and keeps the tray icon, tooltip and context menu matched to the
 * current application state. The constructor subscribes every handler before loading
 * configuration, and state changes from any thread are moved onto the UI thread before the tray is
 * rebuilt. Configuration updates go through ApplyConfigurationChanges, which runs pending
 * ShowWindow actions by starting or raising a separate browser process and hands it a URL, access
 * token and user data by file or by IPC call. The window itself only serves as an about box:
 * closing or minimizing hides it until an exit path clears the running flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using RALDATIA.Client.Infrastructure;
using RALDATIA.Client.Services;
using RALDATIA.Client.Settings;
using RALDATIA.Shared;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Extensions;
using RALDATIA.Shared.Infrastructure;
using RALDATIA.Shared.Interfaces;
using RALDATIA.Shared.InterProcess;
using JKang.IpcServiceFramework.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Newtonsoft.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBlock = System.Windows.Controls.TextBlock;

namespace RALDATIA.Client;

public partial class ClientForm : Window
{
    private readonly IConfigurationService _configurationService;
    private readonly ICommunicationService _communicationService;
    private readonly ISessionService _sessionService;
    private readonly IApplicationStateService _applicationStateService;
    private readonly IEventSenderService _eventSender;
    /// <summary>
    /// Obtained once from the factory in the constructor. While it is null, SessionSwitch drops
    /// events and the advanced about view shows an empty desktop name.
    /// </summary>
    private IVirtualDesktopStatusService _virtualDesktopStatusService;
    /// <summary>
    /// Shared cancellation for configuration loading, IPC calls and Sleep. It is cancelled on
    /// process exit, on session end and by the exit item of the starting menu.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Last known state. It is written by the state-changed handler, by the results of event-sender
    /// calls and by NotifyAboutErrorState. StartBrowser reads it to decide whether to start
    /// anything, and SetTrayIconProperties reads it to pick the icon and tooltip.
    /// </summary>
    private ApplicationState _applicationState;
    /// <summary>
    /// Stays false until InitializeConfiguration has returned in the constructor. It gates
    /// SetAccessTokenInLocalStorage and the Advanced button of the about box.
    /// </summary>
    private bool _isInitializationDone;
    private ILogger<ClientForm> _logger;
    private readonly IIpcClient<IInterProcessService> _interProcessServiceClient;
    private readonly LocalSettings _localSettings;
    /// <summary>
    /// Reused while it runs. A new process is started only when this is null or has exited, and
    /// OnClosed kills it if it is still alive.
    /// </summary>
    private Process _browserProcess;
    /// <summary>
    /// Action remembered by StartBrowser from calls not caused by ShowCode. It is restored when a
    /// call without an event finds a TOTP URL as the first configured action.
    /// </summary>
    private ApplicationActionFormat _savedApplicationAction;
    /// <summary>
    /// UTC time the update-required prompt was last shown. It is kept only in memory, so each
    /// process start may prompt again.
    /// </summary>
    private DateTime? _lastUpdateRequiredMessage;
    private readonly BackgroundWorker _backgroundWorker = new BackgroundWorker();

    [DllImport("kernel32.dll")]
    static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

    /// <summary>
    /// Used to raise the browser's main window after it is started or reused.
    /// </summary>
    [DllImport("User32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);


    public enum VirtualDesktopTypeEnum
    {
        None,
        VMWare,
        Citrix,
        RDP
    }
    /// <summary>
    /// Only the configuration, communication and session services are checked for null. The order
    /// matters: components and tray icon exist before any handler can touch them, and the
    /// configuration handler is attached before InitializeConfiguration, so updates raised while
    /// loading reach ApplyConfigurationChanges.
    /// </summary>
    public ClientForm(IConfigurationService configurationService, ICommunicationService communicationService, ILogger<ClientForm> logger, IIpcClient<IInterProcessService> interProcessServiceClient, IOptions<LocalSettings> localSettings, ISessionService sessionService, IVirtualDesktopFactory virtualDesktopFactory, IApplicationStateService applicationStateService, IEventSenderService eventSender)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _communicationService = communicationService ?? throw new ArgumentNullException(nameof(communicationService));
        _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        _applicationStateService = applicationStateService;
        _eventSender = eventSender;
        _virtualDesktopStatusService = virtualDesktopFactory.GetService();
        _interProcessServiceClient = interProcessServiceClient;
        _localSettings = localSettings.Value;
        _logger = logger;

        _logger.LogInformation("ClientForm: $InitializeComponent");
        _cts = new CancellationTokenSource();
        InitializeComponent();
        trayIcon.ForceCreate(false);
        _configurationService.ConfigurationUpdated += OnConfigurationUpdated;

        _isInitializationDone = false;
        SetTrayIconPropertiesWhileStarting();
        // The event can arrive on any thread. Dispatcher.Invoke runs the tray rebuild on the UI
        // thread and blocks the raiser until it is done.
        _applicationStateService.ApplicationStateChanged += (s, e) =>
        {
            _applicationState = e;
            Dispatcher.Invoke(SetTrayIconProperties);
        };

        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        SystemEvents.SessionEnding += SystemEvents_SessionEnding;
        SystemEvents.SessionEnded += SystemEvents_SessionEnd;

        SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

        AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

        _logger.LogInformation("ClientForm: $InitializeConfiguration");
        InitializeConfiguration();
        // Set only after configuration loading returns. If loading throws, the constructor throws
        // and the flag never becomes true.
        _isInitializationDone = true;
    }

    private void CurrentDomain_ProcessExit(object sender, EventArgs e)
    {
        // Cancelling here stops delays and IPC calls that still hold the shared token.
        _cts.Cancel();
        _logger.LogInformation("CurrentDomain_ProcessExit");
    }

    /// <summary>
    /// Off the UI thread it re-enters itself through a synchronous Invoke, so
    /// ApplyConfigurationChanges always starts on the UI thread.
    /// </summary>
    private void OnConfigurationUpdated(object sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnConfigurationUpdated(sender, e));
            return;
        }

        ApplyConfigurationChanges();
    }

    /// <summary>
    /// The saved show/hide choice is read before any full menu is built, so the first Hide me/Show
    /// me header matches the registry. Then the starting icon is shown, configuration is loaded
    /// with the shared token, and the full menu replaces the starting one.
    /// </summary>
    private void InitializeConfiguration()
    {
        _isShowMeState = GetShowMeState();
        Dispatcher.Invoke(() => SetTrayIconPropertiesWhileStarting(true));

        _configurationService.InitializeConfiguration(_cts.Token);
        SetTrayIconProperties();

    }   

    /// <summary>
    /// True while the user is in the shown state. It is toggled by the Hide me/Show me item and
    /// persisted by SaveShowMeState.
    /// </summary>
    private bool _isShowMeState = true;
    /// <summary>
    /// Maps session changes onto events. Lock and remote disconnect send a lock, unlock and remote
    /// connect send an unlock, logoff signs out and logon signs in. The returned state is stored,
    /// but the tray is not rebuilt here.
    /// </summary>
    private async void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        _logger.LogInformation("SystemEvents_SessionSwitch: {reason}", e.Reason);
        // The field is assigned in the constructor, so null here means the factory returned no
        // service.
        if (_virtualDesktopStatusService == null)
        {
            _logger.LogWarning("Virtual Desktop Status service not yet instantiated, app is still initializing {applicationState}. Ignoring system switch event.", _applicationState);
            return;
        }
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                // The event value comes from the virtual desktop service, so which lock event is
                // reported depends on the service the factory returned.
                _applicationState = await _eventSender.SendLockAsync(_virtualDesktopStatusService.LockDesktopEvent);
                break;

            case SessionSwitchReason.SessionUnlock:
                _applicationState = await _eventSender.SendUnlockAsync(_virtualDesktopStatusService.UnlockDesktopEvent);
                break;

            case SessionSwitchReason.RemoteDisconnect:
                _applicationState = await _eventSender.SendLockAsync(_virtualDesktopStatusService.LockDesktopEvent);
                break;

            case SessionSwitchReason.RemoteConnect:
                _applicationState = await _eventSender.SendUnlockAsync(_virtualDesktopStatusService.UnlockDesktopEvent);
                break;

            case SessionSwitchReason.SessionLogoff:
                // Sign-out is sent synchronously, unlike the other calls in this switch.
                _applicationState = _eventSender.SendSignOutEvent();
                break;

            case SessionSwitchReason.SessionLogon:
                _applicationState = await _eventSender.SendSignInAsync();
                break;

            default:
                _logger.LogInformation("Unsupported switchreason");

                break;
        }
        _logger.LogDebug("SystemEvents_SessionSwith ended");
    }

    private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
    {
        _logger.LogDebug("SystemEvents_SessionEnding: {reason}", e.Reason);

    }

    /// <summary>
    /// The sign-out call comes before cancelling, so it is issued while the shared token is still
    /// live.
    /// </summary>
    private void SystemEvents_SessionEnd(object sender, SessionEndedEventArgs e)
    {
        _logger.LogInformation("SystemEvents_SessionEnd: {reason}", e.Reason);
        _eventSender.SendSignOutEvent();
        _cts.Cancel();
    }

    /// <summary>
    /// Resume signs in and stores the returned state. Suspend signs out and discards its result.
    /// All other modes are only logged.
    /// </summary>
    private async void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        _logger.LogInformation("SystemEvents_PowerModeChanged: {mode}", e.Mode);
        switch (e.Mode)
        {
            case PowerModes.Resume:
                _applicationState = await _eventSender.SendSignInAsync();
                break;

            case PowerModes.Suspend:
                _eventSender.SendSignOutEvent();
                break;
        }

    }

    /// <summary>
    /// Returns until configuration with application settings has been loaded. Passing false makes
    /// StartBrowser return at once.
    /// </summary>
    private void SetWindowProperties(bool showClientForm)
    {
        if (_configurationService.Configuration?.ApplicationSettings == null)
        {
            return;
        }

        StartBrowser(showClientForm);
        
    }

    /// <summary>
    /// Starts or reuses the browser process, raises it, picks the page and sends the launch
    /// arguments. It runs on the UI thread, where callers place it through the dispatcher, and it
    /// blocks that thread for the 100 ms pause.
    /// </summary>
    public void StartBrowser(bool showClientForm, Event? eventType = null)
    {   
        // The browser is started only when the caller asks to show it and the state is Running
        // or Remote; in every other state this method does nothing.
        if (!showClientForm || (_applicationState != ApplicationState.Running && _applicationState != ApplicationState.Remote ))
        {
            return;
        }

        // The executable is expected in the same folder as the entry assembly.
        string browserExecutable = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), @"Garlevik for Desktop Browser.exe");
        _logger.LogInformation("StartBrowser from thread {exePath}", browserExecutable);

        // This check only logs. It does not stop the start attempt below.
        if (!File.Exists(browserExecutable))
        {
            _logger.LogCritical("Browser executable not found: {exePath}", browserExecutable);
        }
        else
        {
            _logger.LogInformation("Browser client was found");
        }


        // Start the browser client
        if (_browserProcess == null || _browserProcess.HasExited)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = browserExecutable,
                Arguments = "--startAsChild",
                WindowStyle = ProcessWindowStyle.Normal,
            };

            _browserProcess = Process.Start(startInfo);
        }

        // Process.Start can return null, and the process may already have ended. In either case no
        // arguments are sent.
        if (_browserProcess == null || _browserProcess.HasExited)
        {
            _logger.LogCritical("Browser process could not be started {exited}", _browserProcess?.HasExited);
            return;
        }

        _logger.LogInformation("Browser process was started {id} {title}", _browserProcess.Id, _browserProcess.MainWindowTitle);

        // A short pause lets a freshly started browser create its window before it is raised.
        Task.Delay(100).GetAwaiter().GetResult();
        SetForegroundWindow(_browserProcess.MainWindowHandle);


        var windowSettings = _configurationService.Configuration?.ApplicationSettings?.WindowSettings;


        // Only the first configured action is considered, whatever action caused this call.
        var applicationActionFormat = _configurationService.Configuration?.ApplicationActions?.FirstOrDefault();

        // A call without an event whose first action is a TOTP page reopens the saved action
        // instead. ShowCode calls neither restore nor save, and every other call saves, even a
        // null action. Example: an event opens /home and saves it, ShowCode then opens /totp
        // without saving, and a later tray Open still finds /totp first, so it reopens /home.
        if (eventType == null && applicationActionFormat != null && IsTOTPUrl(applicationActionFormat.Url))
        {
            applicationActionFormat = _savedApplicationAction;
        }
        else if (eventType != Event.ShowCode) {
            _savedApplicationAction = applicationActionFormat;
        }


        // The action URL wins over the window-settings URL. Missing window settings give an
        // 800x600, non-resizable window. The last tray values are serialized with Newtonsoft.Json,
        // while the file path below uses System.Text.Json for the whole object.
        var args = new InterProcesArgs
        {
            Url = applicationActionFormat?.Url ?? windowSettings?.Url,
            Title = windowSettings?.Title,
            Width = windowSettings?.Width ?? 800,
            Height = windowSettings?.Height ?? 600,
            ShowClientForm = showClientForm,
            AccessToken = _communicationService.AccessToken.AccessToken,
            Resizable = windowSettings?.Resize ?? false,
            UsernameList = _communicationService.GetUsernameList(),
            LastTrayAppEvent = JsonConvert.SerializeObject(_communicationService.GetCurrentValues()),
        };


        // In file mode, each call overwrites the whole communication file with the latest
        // arguments.
        if (_localSettings.AlternativeAppCommunication)
        {
            var json = JsonSerializer.Serialize(args);
            File.WriteAllText(GarleVikEnvironment.AppCommunicationFileIncludingPath, json);
        }
        else
        {
            // The IPC call is not awaited. The continuation logs only a faulted task, so a
            // cancelled call through the shared token is not logged.
            _interProcessServiceClient.InvokeAsync(x => x.Process(args), _cts.Token)
                .ContinueWith(task => _logger.LogError(task.Exception, "The browser could not be handed its page"), TaskContinuationOptions.OnlyOnFaulted);
        }

    }

    /// <summary>
    /// Case-sensitive match, unlike IsTOTPUrl.
    /// </summary>
    private static bool IsLaptopUrl(string url)
    {
        return url.Contains("/laptop/");
    }

    private static bool IsTOTPUrl(string url)
    {
        // Lowercasing first makes "TOTP", "Totp" and "totp" all match anywhere in the URL.
        return url.ToLower().Contains("totp");
    }

    private void WebBrowser_Loaded(object sender, RoutedEventArgs e)
    {
        SetAccessTokenInLocalStorage();
    }

    private delegate void SetAccessTokenInLocalStorageCallback();
    private void SetAccessTokenInLocalStorage()
    {
        if (_isInitializationDone && _communicationService.AccessToken.AccessTokenHasBeenConfirmed)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new SetAccessTokenInLocalStorageCallback(SetAccessTokenInLocalStorage));
                return;
            }
        }
    }




    /// <summary>
    /// Builds the minimal menu shown before configuration is loaded. The icon always shows the
    /// Initializing state at this point.
    /// </summary>
    private void SetTrayIconPropertiesWhileStarting(bool notAuthorized = false)
    {
        trayIcon.Visibility = Visibility.Visible;

        trayIcon.Icon = _configurationService.GetIcon(ApplicationState.Initializing);
        trayIcon.ToolTipText = AppResources.YouAreNotConnected;

        var menu = new System.Windows.Controls.ContextMenu();

        var openPageMenuItem = new MenuItem { Header = AppResources.OpenGarleVik };
        openPageMenuItem.Click += (s, e) => ShowClientForm();
        menu.Items.Add(openPageMenuItem);

        bool.TryParse(ConfigurationManager.AppSettings["HideExit"], out var hideExit);

        var aboutMenuItem = new MenuItem { Header = AppResources.About };
        aboutMenuItem.Click += AboutMenuItem_Click;
        menu.Items.Add(aboutMenuItem);


        // The update flag is read only when the menu is built, so a newly found update appears at
        // the next rebuild.
        if (AutoUpdateService.UpdateAvailable)
        {
            var installUpdate = new MenuItem { Header = "Install update..." };
            installUpdate.Click += (s, e) => 
            {
                _logger.LogInformation("Install update clicked");
                AutoUpdateService.ExecuteInstall();
            };
            menu.Items.Add(installUpdate);
        }

        if (!_localSettings.HideExit)
        {

            var closeMenuItem = new MenuItem { Header = AppResources.Exit };
            // Clearing the running flag first lets OnClosing allow the window to close during
            // Shutdown. Cancelling the token before signing out stops pending work.
            closeMenuItem.Click += async (s, e) =>
            {
                _isApplicationRunning = false;
                _cts.Cancel();
                _eventSender.SendSignOutEvent();
                System.Windows.Application.Current.Shutdown();
            };
            menu.Items.Add(closeMenuItem);

        }

        trayIcon.ContextMenu = menu;
    }

    /// <summary>
    /// Opens the window as a small topmost about box on the simple panel. LoadSimpleAbout then adds
    /// height for extra user names.
    /// </summary>
    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Topmost = true;
        Height = 200;
        Width = 380;
        simple.Visibility = Visibility.Visible;
        advanced.Visibility = Visibility.Hidden;
        LoadSimpleAbout();
        Show();
    }

    /// <summary>
    /// Rebuilds the icon, tooltip and whole context menu from the current state and configuration
    /// on each call, so it must run on the UI thread. When an update is required, it can also show
    /// a blocking prompt that may shut the application down.
    /// </summary>
    private void SetTrayIconProperties()
    {
        trayIcon.Visibility = Visibility.Visible;

        trayIcon.Icon = _configurationService.GetIcon(_applicationState);


        // The switch below overwrites this for the listed states, and any other state keeps the
        // empty tooltip. Locked uses the same text as Remote.
        trayIcon.ToolTipText = _applicationState != ApplicationState.Running ? "" : AppResources.YouAreLoggedOn; 

        switch (_applicationState)
        {
            case ApplicationState.Running:
                trayIcon.ToolTipText = AppResources.YouAreLoggedOn;
                break;
            case ApplicationState.Initializing:
                trayIcon.ToolTipText = AppResources.YouAreNotConnected;
                break;
            case ApplicationState.Error:
                trayIcon.ToolTipText = AppResources.Error;
                break;
            case ApplicationState.Remote:
                trayIcon.ToolTipText = AppResources.YouAreRemote;
                break;
            case ApplicationState.Locked:
                trayIcon.ToolTipText = AppResources.YouAreRemote;
                break;

            default:
                break;
        }

        var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);


        // Only builds whose product version contains "-beta" show the file version in the tooltip.
        if (fileVersionInfo.ProductVersion.Contains("-beta"))
        {
            trayIcon.ToolTipText += $" ({fileVersionInfo.FileVersion})";
        }

        var menu = new System.Windows.Controls.ContextMenu();

        var openPageMenuItem = new MenuItem { Header = AppResources.OpenGarleVik, FontWeight = FontWeights.Bold };
        openPageMenuItem.Click += (s, e) => ShowClientForm();
        menu.Items.Add(openPageMenuItem);

        var eventSettings = _configurationService.Configuration?.ApplicationSettings?.EventSettings;
        // FireOn lists which events the configuration enables. Missing settings give an empty
        // list, which hides the Hide me/Show me and Show code items.
        var fireOn = eventSettings?.FireOn?.ToList();
        if(fireOn == null)
        {
            fireOn = new List<string>();
        }

        
        // Both events must be enabled. The header is fixed when the menu is built, so it shows
        // "Hide me" while the user is shown.
        if (fireOn.Contains(Constants.EventTypes.HideMe) && fireOn.Contains(Constants.EventTypes.ShowMe))
        {
            var hideMeMenuItem = new MenuItem { Header = _isShowMeState ? AppResources.HideMe : AppResources.ShowMe };
            // The flag flips before the event is sent and is saved to the registry only after the
            // send returns. The returned state is stored without rebuilding the tray.
            hideMeMenuItem.Click += async (s, e) =>
            {
                if (_isShowMeState)
                {
                    _isShowMeState = false;
                    _applicationState = await _eventSender.SendHideMeAsync();
                } else
                {
                    _isShowMeState = true;
                    _applicationState = await _eventSender.SendShowMeAsync();
                }
                SaveShowMeState();
            };
            menu.Items.Add(hideMeMenuItem);
        }

        if (fireOn.Contains(Constants.EventTypes.ShowCode))
        {
            var showCodeMenuItem = new MenuItem { Header = AppResources.ShowCode };
            showCodeMenuItem.Click += async (s, e) =>
            {

                // The about window is hidden before the ShowCode event is sent.
                Hide();
                _applicationState = await _eventSender.SendShowCodeAsync();

            };
            menu.Items.Add(showCodeMenuItem);
        }

        if (AutoUpdateService.UpdateAvailable)
        {
            var installUpdate = new MenuItem { Header = AppResources.InstallUpdate };
            installUpdate.Click += (s, e) =>
            {
                _logger.LogInformation("Install update clicked");
                AutoUpdateService.ExecuteInstall();
            };
            menu.Items.Add(installUpdate);
        }

        var aboutMenuItem = new MenuItem { Header = AppResources.About };
        aboutMenuItem.Click += AboutMenuItem_Click;
        menu.Items.Add(aboutMenuItem);



        if (!_localSettings.HideExit)
        {
            var closeMenuItem = new MenuItem { Header = AppResources.Exit };
            // Unlike the starting menu's exit, this one does not cancel the shared token.
            closeMenuItem.Click += async (s, e) =>
            {
                _isApplicationRunning = false;
                _eventSender.SendSignOutEvent();
                System.Windows.Application.Current.Shutdown();
            };
            menu.Items.Add(closeMenuItem);
        }

        trayIcon.ContextMenu = menu;


        // Prompts at most once per 24 hours within one process. Example: a prompt at 09:00 UTC
        // skips every rebuild until 09:00 the next day. Choosing No signs out and shuts the
        // application down.
        if (AutoUpdateService.UpdateRequired)
        {
            if (!_lastUpdateRequiredMessage.HasValue || _lastUpdateRequiredMessage.Value.AddDays(1) < DateTime.UtcNow)
            {
                _lastUpdateRequiredMessage = DateTime.UtcNow;
                var result = MessageBox.Show(AppResources.UpdateRequired, "Garlevik for Desktop", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    AutoUpdateService.ExecuteInstall();
                } 
                else
                {
                    _isApplicationRunning = false;
                    _eventSender.SendSignOutEvent();
                    System.Windows.Application.Current.Shutdown();
                }
            }
        }


    }

    private void SaveShowMeState()
    {
        // bool.ToString stores "True" or "False" as a string value under the current user's hive.
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\GarleVik", "ShowMeState", _isShowMeState.ToString(), RegistryValueKind.String);
    }

    /// <summary>
    /// Convert.ToBoolean reads the "True"/"False" written by SaveShowMeState without regard to
    /// case.
    /// </summary>
    private bool GetShowMeState()
    {
        // When no value or key is stored, the default is "true", so users start in the shown state.
        return Convert.ToBoolean(Registry.GetValue(@"HKEY_CURRENT_USER\Software\GarleVik", "ShowMeState", "true") ?? "true");
    }


    /// <summary>
    /// While true, closing the window only hides it. Each exit path clears it before calling
    /// Shutdown.
    /// </summary>
    private bool _isApplicationRunning = true;

    private void TrayIcon_DoubleClick(object sender, EventArgs e)
    {
        _logger.LogInformation("TrayIcon_DoubleClick start");
        ShowClientForm();
        _logger.LogInformation("TrayIcon_DoubleClick done");
    }

    /// <summary>
    /// This does not show the window itself. It goes through SetWindowProperties to start or raise
    /// the browser.
    /// </summary>
    private void ShowClientForm()
    {
        SetWindowProperties(showClientForm: true);
    }

    private delegate void ApplyConfigurationChangesCallback();
    /// <summary>
    /// Pending actions run once and are then replaced by an empty array, so a later update does not
    /// repeat them. This step reads Configuration without a null check.
    /// </summary>
    private void ApplyConfigurationChanges()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new ApplyConfigurationChangesCallback(ApplyConfigurationChanges));
            return;
        }

        if (_configurationService.Configuration.ApplicationActions != null)
        {
            // The last event is passed so that StartBrowser can tell whether ShowCode caused the
            // call.
            HandleApplicationActions(_configurationService.Configuration.ApplicationActions, _eventSender.LastEvent);
            _configurationService.Configuration.ApplicationActions = Array.Empty<ApplicationActionFormat>();
        }                

        SetAccessTokenInLocalStorage();
        SetWindowProperties(showClientForm: false);
        SetTrayIconProperties();
        
    }

    private void HandleApplicationActions(IEnumerable<ApplicationActionFormat> applicationActions, Event eventType)
    {
        // Each ShowWindow action causes one StartBrowser call, but the action itself is not
        // passed: StartBrowser reads the first configured action. With two such actions, the
        // second call reuses the running process and sends the arguments again.
        foreach (var application in applicationActions.Where(x => x.Action == Constants.ApplicationActionTypes.ShowWindow))
        {
            Dispatcher.Invoke(() => StartBrowser(true, eventType));
           
        }
        
    }

    private delegate void NotifyAboutErrorStateCallback(ApplicationState applicationState);
    /// <summary>
    /// Marshals itself to the UI thread, then stores the state and rebuilds the tray.
    /// </summary>
    private void NotifyAboutErrorState(ApplicationState applicationState)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(new NotifyAboutErrorStateCallback(NotifyAboutErrorState), applicationState);
            return;
        }
        _applicationState = applicationState;
        SetTrayIconProperties();
    }
    /// <summary>
    /// Growing multiplier for Sleep. It is never reset in this class.
    /// </summary>
    private float _timeoutFactor = 1f;
    /// <summary>
    /// Blocking back-off delay, capped at 60 seconds. With TimeoutSeconds 5 and TimeoutFactor 2,
    /// the waits are 5, 10, 20 and 40 seconds, then 80 is capped to 60 and the factor stops
    /// growing. Cancelling the token ends the wait with a TaskCanceledException.
    /// </summary>
    private void Sleep()
    {
        var timeout = _localSettings.TimeoutSeconds * _timeoutFactor;
        if (timeout < 60) {
            _timeoutFactor *= _localSettings.TimeoutFactor;
        } else
        {
            timeout = 60;
        }
        _logger.LogInformation($"Sleep called factor: {timeout}");
        Task.Delay(TimeSpan.FromSeconds(timeout), _cts.Token).GetAwaiter().GetResult();
    }

    protected override void OnStateChanged(EventArgs e)
    {
        _logger.LogDebug("OnStateChanged received");
        // A minimized window is hidden instead, so it leaves the taskbar.
        if (WindowState == WindowState.Minimized)
        {
            Hide();
        }

        base.OnStateChanged(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _logger.LogDebug("OnClosing received");
        // While the application runs, closing is cancelled and the window only hides.
        if (_isApplicationRunning)
        {
            Hide();
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    protected override async void OnClosed(EventArgs e)
    {
        _logger.LogDebug("OnClosed received");
        // Sent on every final close. A browser still alive is killed so no child process outlives
        // the tray application.
        _eventSender.SendSignOutEvent();

        if (_browserProcess?.HasExited == false)
        {
            _browserProcess?.Kill();
        }
            

        base.OnClosed(e);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // While the application runs, OnClosing turns this into a hide.
        Close();
    }

    /// <summary>
    /// Switches to the advanced panel at 400x390. LoadAdvancedAbout may then change both size
    /// values.
    /// </summary>
    private void Advandced_Click(object send, RoutedEventArgs e)
    {

        simple.Visibility = Visibility.Hidden;
        advanced.Visibility = Visibility.Visible;

        Height = 390;
        Width = 400;

        LoadAdvancedAbout();

    }

    private void LoadSimpleAbout()
    {

        // The Advanced button stays hidden while the about box is opened from the starting menu.
        btnAdvanced.Visibility = _isInitializationDone ? Visibility.Visible : Visibility.Hidden;

        var username = _communicationService.GetCurrentValue("userid");
        var device = _communicationService.GetCurrentValue("device");
        var version = _communicationService.GetCurrentValue("version");


        tbUserName.Inlines.Clear();

        // Comma-separated user ids are shown one per line, and the height grows 15 per extra name.
        // Example: "a,b,c" gives three lines and raises the height from 200 to 230.
        var usernames = username.Split(',');

        var first = true;
        foreach (var u in usernames)
        {
            if (!first)
            {
                tbUserName.Inlines.Add(new LineBreak());
            }
            first = false;
            tbUserName.Inlines.Add(new Run(u));
        }

        lblDevice.Content = device;
        lblVersion.Content = version;
        Height += (usernames.Count() - 1) * 15;
    }

    private void LoadAdvancedAbout()
    {
        var username = _communicationService.GetCurrentValue("userid");
        var device = _communicationService.GetCurrentValue("device");
        var version = _communicationService.GetCurrentValue("version");
        var wifi = _communicationService.GetCurrentValue("wifi");


        tbUserNameAdvanced.Inlines.Clear();

        var usernames = username.Split(',');

        var first = true;
        foreach (var u in usernames) { 
            if (!first)
            {
                tbUserNameAdvanced.Inlines.Add(new LineBreak());
            }
            first = false;
            tbUserNameAdvanced.Inlines.Add(new Run(u));
        }

        tbProbe.Inlines.Clear();

        first = true;
        foreach (var item in _communicationService.ProbeValues)
        {
            // The "eventname" probe goes to the last-event label instead of the list.
            if (item.Name == "eventname")
            {
                lblLastEvent.Content = item.Value;
                continue;
            }
            if (!first)
            {
                tbProbe.Inlines.Add(new LineBreak());
            }
            first = false;
            var run = new Run(item.Name + " => " + item.Value);
            // Probe values that were newly included with the event are shown in bold.
            if (item.IncludeWithEvent)
            {
                run.FontWeight = FontWeights.Bold;
            }
            tbProbe.Inlines.Add(run);
        }

        tbProbe.Inlines.Add(new LineBreak());
        tbProbe.Inlines.Add(string.Empty);


        // Blocking network calls on the UI thread, each limited to 2 seconds.
        lblIP.Content = GetExternalIPAddress();

        tbConfigurationUrl.Text = ReplaceSingleUnderscoresByDoubleUnderscores(_configurationService.ConfigurationUrl);
        // Removing before adding keeps repeated openings of the advanced view from stacking
        // duplicate handlers.
        tbConfigurationUrl.MouseLeftButtonDown -= CopyContentsToClipboard;
        tbConfigurationUrl.MouseLeftButtonDown += CopyContentsToClipboard;

        lblDeviceAdvanced.Content = ReplaceSingleUnderscoresByDoubleUnderscores(device);
        lblVersionAdvanced.Content = version;

        lblWifi.Content = ReplaceSingleUnderscoresByDoubleUnderscores(wifi);


        tbAppDataFolder.Text = GarleVikEnvironment.AppDataFolder;
        tbAppDataFolder.MouseLeftButtonDown -= CopyContentsToClipboard;
        tbAppDataFolder.MouseLeftButtonDown += CopyContentsToClipboard;

        lblDesktop.Content = ReplaceSingleUnderscoresByDoubleUnderscores(_virtualDesktopStatusService?.Name ?? string.Empty);

        tbProbe.MouseLeftButtonDown -= CopyContentsToClipboard;
        tbProbe.MouseLeftButtonDown += CopyContentsToClipboard;


        // Inside a terminal-server session, every property of the current session is listed, the
        // width becomes 800, and the height grows 15 per property beyond the first.
        if (System.Windows.Forms.SystemInformation.TerminalServerSession)
        {
            var ts = new Cassia.TerminalServicesManager();
            var serverProps = ts.CurrentSession.GetType().GetProperties();

            first = true;
            tbRdpLogs.Inlines.Clear();
            var rdplogsText = "";
            if (System.Windows.Forms.SystemInformation.TerminalServerSession)
                rdplogsText = "App is running in a TerminalServiceSession";
            else
                rdplogsText = "App is NOT running in a TerminalServiceSession";

            tbRdpLogs.Inlines.Add(rdplogsText);
            for (int i = 0; i < serverProps.Length; i++)
            {
                tbRdpLogs.Inlines.Add(new LineBreak());
                tbRdpLogs.Inlines.Add($"{serverProps[i].Name}:{GetPropValue(ts.CurrentSession, serverProps[i].Name)}");
            }
            // Calculate HEIGHT if RDP logs are available
            Height += ((serverProps.Length - 1) * 15);
            Width = 800;
        }
        else if (tbProbe.Inlines.Count > 0)
        {
            // The count includes line breaks and the trailing empty inline, with at most 6 probe
            // inlines counted. Example: three user inlines and five probe inlines give 310 + 7*15
            // = 415, so the height becomes 500. Nine user inlines and six probe inlines give 520.
            Height = Math.Max(500, 310 + ((tbUserNameAdvanced.Inlines.Count + Math.Min(tbProbe.Inlines.Count, 6) - 1) * 15));
        }

    }

    /// <summary>
    /// WPF labels treat a single underscore as an access-key marker. Doubling shows it literally,
    /// and null or empty input comes back unchanged.
    /// </summary>
    private string ReplaceSingleUnderscoresByDoubleUnderscores(string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return label;
        }
        return label.Replace("_", "__");
    }

    private async void CopyContentsToClipboard(object sender, MouseButtonEventArgs e)
    {
        // Only a double click copies, and only when the sender is a TextBlock.
        if (e.ClickCount == 2)
        {
            if (sender is TextBlock textBlock)
            {
                try
                {
                    Clipboard.SetText(textBlock.Text);
                }
                catch
                {
                    // The clipboard may be held by another program: one more try after a pause.
                    await Task.Delay(100);
                    Clipboard.SetText(textBlock.Text);
                }
            }
        }

    }

    public static object GetPropValue(object src, string propName)
    {
        try
        {
            // Returns null for a null source or a missing property. A getter that throws yields
            // the placeholder text.
            return src?.GetType()?.GetProperty(propName)?.GetValue(src, null);
        }
        catch
        {
            return "<Data not available>";
        }
    }

    /// <summary>
    /// Asks public IP echo services in turn and stops at the first non-empty reply. Each request
    /// blocks on .Result, and a failing service is skipped. If all fail, the result is an empty
    /// string.
    /// </summary>
    public static string GetExternalIPAddress()
    {
        try
        {
            var result = string.Empty;
            var urlList = new string[] {
                "https://ipinfo.io/ip",
                "https://checkip.amazonaws.com/",
                "https://api.ipify.org",
                "https://icanhazip.com",
                "https://wtfismyip.com/text"};

            // A short timeout keeps the about window from freezing while offline.
            using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            {
                httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)");
                foreach (var url in urlList)
                {
                    try
                    {
                        result = httpClient.GetStringAsync(url).Result;
                    }
                    catch { }

                    if (!string.IsNullOrEmpty(result))
                        break;
                }
            }

            // Removes the newline some services append, along with surrounding spaces.
            return result.Replace("\n", "").Trim();
        }
        catch
        {
            return "Unable to determine";
        }
    }

    private void OpenPageMenuItem_Click(object s, RoutedEventArgs e) { ShowClientForm(); }

    /// <summary>
    /// Same toggle as the Hide me/Show me item built in SetTrayIconProperties.
    /// </summary>
    private async void HideMeMenuItem_Click(object s, RoutedEventArgs e)
    {
        if (_isShowMeState)
        {
            _isShowMeState = false;
            _applicationState = await _eventSender.SendHideMeAsync();
        }
        else
        {
            _isShowMeState = true;
            _applicationState = await _eventSender.SendShowMeAsync();
        }
        SaveShowMeState();
    }

    private async void ShowCodeMenuItem_Click(object s, RoutedEventArgs e)
    {
        Hide();
        _applicationState = await _eventSender.SendShowCodeAsync();
    }

    private void InstallUpdateMenuItem_Click(object s, RoutedEventArgs e)
    {
        _logger.LogInformation("Install update clicked");
        AutoUpdateService.ExecuteInstall();
    }

    /// <summary>
    /// Same steps as the full menu's exit item. The shared token is not cancelled here.
    /// </summary>
    private void CloseMenuItem_Click(object s, RoutedEventArgs e)
    {
        _isApplicationRunning = false;
        _eventSender.SendSignOutEvent();
        System.Windows.Application.Current.Shutdown();
    }
}
