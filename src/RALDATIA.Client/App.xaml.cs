/*
 * Starts the WPF tray client. It builds configuration from two optional JSON files, then builds
 * and starts a generic host whose container holds a named-pipe IPC client, the main ClientForm,
 * username probes, the HeartbeatService and AutoUpdateService hosted services and other services.
 * The Logging:Enabled setting chooses between Serilog file logging and no logging. The constructor
 * runs before OnStartup, so the host and logger exist before exception handlers are hooked, the
 * launch-browser request file is watched and the main window is resolved. A write to that file
 * makes the ClientForm start the browser on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RALDATIA.Client.Probes.UsernameProbes;
using RALDATIA.Client.Services;
using RALDATIA.Client.Services.VirtualDesktopServices;
using RALDATIA.Client.Settings;
using RALDATIA.Shared;
using RALDATIA.Shared.InterProcess;
using RALDATIA.Shared.Interfaces;
using JKang.IpcServiceFramework.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace RALDATIA.Client;

public partial class App : Application
{
    /// <summary>
    /// Started in the constructor, so its hosted services are already running before OnStartup.
    /// </summary>
    private readonly IHost           _host;
    private readonly ILogger<App> _logger;
    private readonly IConfigurationRoot _configuration;
    /// <summary>
    /// Not readonly because OnFileChanged disposes it and InitFileWatcher replaces it on every
    /// change.
    /// </summary>
    private          FileSystemWatcher _fileSystemWatcher;

    public App()
    {
        // The Development file is added later, so its keys override the same keys in
        // appsettings.json. Both files are optional, so with neither present Logging:Enabled reads
        // false.
        _configuration = new ConfigurationBuilder()
                         .SetBasePath(AppContext.BaseDirectory)
                         .AddJsonFile("appsettings.json", true)
                         .AddJsonFile("appsettings.Development.json", true)
                         .Build();



        var hostBuilder = CreateHostBuilder();

        // GetValue<bool> yields false for an absent key, so logging stays off unless a settings
        // file turns it on.
        if (_configuration.GetValue<bool>("Logging:Enabled"))
        {
            // The file rolls once it reaches 10,000,000 bytes and at most 3 files are kept, so
            // logs use about 30 MB at most. Each line is tagged with the assembly version.
            hostBuilder.UseSerilog(
                                   (ctx, configure) => configure
                                                       .WriteTo.File(GarleVikEnvironment.TrayAppLogFile,
                                                                     LogEventLevel.Verbose,
                                                                     "{@Version} - {Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}]({ThreadId}-{ThreadName}) {Message:lj} {NewLine}{Exception}",
                                                                     fileSizeLimitBytes: 10_000_000,
                                                                     retainedFileCountLimit: 3,
                                                                     rollOnFileSizeLimit: true)
                                                       .Enrich.WithThreadName()
                                                       .Enrich.WithThreadId()
                                                       .Enrich.WithProperty("Version", GetApplicationVersion()));
        }
        else
        {
            // With all providers cleared, every ILogger from the host, _logger included, still
            // accepts calls but writes nothing.
            hostBuilder.ConfigureLogging(logging => logging.ClearProviders());
        }

        _host = hostBuilder.Build();
        _host.Start();

        // Assigned before the handler below is subscribed, so that handler never runs with an
        // unset logger.
        _logger                   =  _host.Services.GetService<ILogger<App>>();
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    private static string GetApplicationVersion() => typeof(App).Assembly.GetName().Version.ToString();

    /// <summary>
    /// ExceptionObject is typed as object and need not be an Exception, so both cases are logged.
    /// This handler logs at Critical level, alongside the one added in
    /// SetupUnhandledExceptionHandling.
    /// </summary>
    void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception exception)
            _logger.LogCritical(exception, "Unhandeld exception caught.");
        else
            _logger.LogCritical("Unhandeld exception caught.");

        // When IsTerminating is true the process ends after the handlers return, so this line
        // marks the shutdown in the log.
        if (e.IsTerminating)
            _logger.LogCritical("Application is terminating.");
    }

    /// <summary>
    /// The handlers are set before the watcher exists, so exceptions raised from its callbacks
    /// already reach them.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SetupUnhandledExceptionHandling();
        InitFileWatcher();
        // ClientForm is a singleton, so this is the same instance that OnFileChanged later finds
        // through MainWindow.
        MainWindow = _host.Services.GetRequiredService<ClientForm>();
    }

    private void InitFileWatcher()
    {
        // Only LastWrite changes to that single file in the app data folder raise Changed.
        _fileSystemWatcher = new FileSystemWatcher(GarleVikEnvironment.AppDataFolder)
                             {
                                 Filter = GarleVikEnvironment.LaunchBrowserRequestFile,
                                 NotifyFilter = NotifyFilters.LastWrite
                             };
        _fileSystemWatcher.Changed += OnFileChanged;
        _fileSystemWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Runs on a thread-pool thread. The watcher is disposed first so it raises no further events
    /// while the browser starts, since one save can raise several Changed events. A fresh watcher
    /// is created only after Invoke returns.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        _fileSystemWatcher?.Dispose();
        _logger.LogInformation("launch-browser-request.json changed, starting browser.");
        // StartBrowser touches WPF objects owned by the UI thread, so the call is marshalled there
        // and blocks until it finishes. If MainWindow is not a ClientForm, the cast gives null and
        // nothing happens.
        Application.Current.Dispatcher.Invoke(delegate
                                              {
                                                  (Application.Current.MainWindow as ClientForm)?.StartBrowser(true);
                                              });
        InitFileWatcher();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Logs the exit code that WPF passes in, before the base class finishes shutdown.
        _logger.LogInformation("Application terminating with exitcode {exitCode}.", e.ApplicationExitCode);
        base.OnExit(e);
    }

    /// <summary>
    /// The minimum level is set only when logging is enabled.
    /// </summary>
    private IHostBuilder CreateHostBuilder() => Host.CreateDefaultBuilder()
                                                    .ConfigureLogging(builder =>
                                                    {
                                                        if (_configuration.GetValue<bool>("Logging:Enabled"))
                                                        {
                                                            // An absent Default key gives default(LogLevel),
                                                            // which is Trace, so every message passes. For
                                                            // example, Warning in settings drops Information and
                                                            // below.
                                                            var minLevel = _configuration.GetValue<LogLevel>("Logging:LogLevel:Default");
                                                            builder.SetMinimumLevel(minLevel);
                                                        }
                                                    })
                                                    .ConfigureServices((services) =>
                                                    {
                                                        // ReSharper disable once StringLiteralTypo
                                                        services.AddNamedPipeIpcClient<IInterProcessService>(name: "client1",
                                                                                                             pipeName: $"garlevik-{System.Diagnostics.Process.GetCurrentProcess().SessionId}");
                                                        // The client registered just above as client1 uses
                                                        // pipe garlevik-<session id>, for example garlevik-3
                                                        // in session 3, so each Windows session gets its own
                                                        // pipe name. This resolves that client once and
                                                        // shares it.
                                                        services.AddSingleton<IIpcClient<IInterProcessService>>(e =>
                                                                  e.GetRequiredService<IIpcClientFactory<IInterProcessService>>()
                                                                   .CreateClient("client1"));
                                                        services.AddSingleton<ClientForm>();
                                                        services.AddSingleton<ICommunicationService, CommunicationService>();
                                                        services.AddSingleton<IConfigurationService, ConfigurationService>();
                                                        // Binds the LocalSettings section so consumers read
                                                        // it through IOptions<LocalSettings>.
                                                        services.Configure<LocalSettings>(_configuration.GetSection("LocalSettings"));
                                                        // The probes are registered as concrete singletons
                                                        // so that the array below holds the same instances
                                                        // as any direct injection.
                                                        services.AddSingleton<WindowsUsernameProbe>();
                                                        services.AddSingleton<CitrixUsernameProbe>();
                                                        services.AddSingleton<WhoAmIupnUsernameProbe>();
                                                        services.AddSingleton<VMWareUsernameProbe>();
                                                        services.AddSingleton<RDPUsernameProbe>();
                                                        services.AddSingleton<TeamsUsernameProbe>();
                                                        services.AddSingleton<WindowsIdentityCRLProbe>();
                                                        services.AddSingleton<IVirtualDesktopFactory, VirtualDesktopFactory>();
                                                        services.AddHostedService<HeartbeatService>();
                                                        services.AddHostedService<AutoUpdateService>();
                                                        // The array is built on first resolve and then
                                                        // reused. Consumers of IUsernameProbe[] see the
                                                        // probes in exactly this listed order.
                                                        services.AddSingleton(serviceProvider => new IUsernameProbe[]
                                                                               {
                                                                                   serviceProvider.GetRequiredService<WindowsUsernameProbe>(),
                                                                                   serviceProvider.GetRequiredService<CitrixUsernameProbe>(),
                                                                                   serviceProvider.GetRequiredService<WhoAmIupnUsernameProbe>(),
                                                                                   serviceProvider.GetRequiredService<VMWareUsernameProbe>(),
                                                                                   serviceProvider.GetRequiredService<RDPUsernameProbe>(),
                                                                                   serviceProvider.GetRequiredService<TeamsUsernameProbe>(),
                                                                                   serviceProvider.GetRequiredService<WindowsIdentityCRLProbe>()
                                                                               });
                                                        services.AddShared();
                                                        services.AddHttpClient();
                                                    });

    /// <summary>
    /// Hooks four exception sources. Each handler only logs, and the last three mark the exception
    /// as dealt with so the app keeps running.
    /// </summary>
    private void SetupUnhandledExceptionHandling()
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                                                      {
                                                          _logger.LogError(args.ExceptionObject as Exception, "Unhandled exception");
                                                          if (args.IsTerminating)
                                                              _logger.LogError("Application is terminating because of unhandled exception.");
                                                      };
        TaskScheduler.UnobservedTaskException += (sender, args) =>
                                                 {
                                                     _logger.LogError(args.Exception, "UnobservedTaskException");
                                                     // Marking the exception as observed stops the
                                                     // runtime from escalating it.
                                                     args.SetObserved();
                                                 };

        Dispatcher.UnhandledException += (sender, args) =>
                                         {
                                             _logger.LogError(args.Exception, "UnhandledException");
                                             // Setting Handled keeps the dispatcher running after
                                             // the exception is logged, instead of letting it end
                                             // the app.
                                             args.Handled = true;
                                         };

        // This is the application-level event for exceptions on the UI thread. Setting Handled
        // stops WPF from shutting the app down because of it.
        Current.DispatcherUnhandledException += (sender, args) =>
                                                {
                                                    _logger.LogError(args.Exception, "DispatcherUnhandledException");
                                                    args.Handled = true;
                                                };
    }
}
