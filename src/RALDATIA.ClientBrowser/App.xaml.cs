/*
 * Builds a generic host that serves IInterProcessService on a per-session named pipe, with an
 * optional rolling Serilog file, and starts it once the main window exists. Settings are read once
 * from an optional appsettings.json beside the executable. When AlternativeAppCommunication is
 * set, a JSON arguments file is read at start and on each write, and handed to the same
 * IInterProcessService that the container serves.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using JKang.IpcServiceFramework.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RALDATIA.ClientBrowser.Interfaces;
using RALDATIA.ClientBrowser.Platform.Windows;
using RALDATIA.ClientBrowser.Services;
using RALDATIA.Shared;
using RALDATIA.Shared.InterProcess;
using Serilog;

namespace RALDATIA.ClientBrowser;

/// <summary>
/// Serves IInterProcessService on the pipe the tray program calls, and shows the page it hands
/// over in the hidden main window. Settings come from the tray program's appsettings.json, which
/// lies in the same folder.
/// </summary>
public partial class App : Application
{
    private readonly IHost _host;
    private readonly IConfigurationRoot _configuration;
    private FileSystemWatcher? _fileSystemWatcher;

    public App()
    {
        // A missing file leaves every GetValue below at false, which turns off logging, dev tools,
        // the title bar log and the file channel.
        _configuration = new ConfigurationBuilder()
                         .SetBasePath(AppContext.BaseDirectory)
                         .AddJsonFile("appsettings.json", true)
                         .Build();

        // The pipe name carries the Windows session id, so each session has its own endpoint;
        // session 2 gives "garlevik-2".
        var hostBuilder = Host.CreateDefaultBuilder()
                              .ConfigureServices(services =>
                              {
                                  services.AddSingleton<IWindowsHelper, WindowsHelper>();
                                  services.AddSingleton<IInterProcessService, InterProcessService>();
                              })
                              .ConfigureIpcHost(builder => builder.AddNamedPipeEndpoint<IInterProcessService>(
                                  $"garlevik-{Process.GetCurrentProcess().SessionId}"));

        if (_configuration.GetValue<bool>("Logging:Enabled"))
        {
            // Logs every level to a file that rolls at 10,000,000 bytes, keeping three files.
            hostBuilder.UseSerilog((ctx, configure) => configure
                                       .MinimumLevel.Verbose()
                                       .WriteTo.File(GarleVikEnvironment.BrowserLogFile,
                                                     fileSizeLimitBytes: 10_000_000,
                                                     retainedFileCountLimit: 3,
                                                     rollOnFileSizeLimit: true));
        }
        else
        {
            // With logging off, all providers are removed, so loggers still resolve but write
            // nothing.
            hostBuilder.ConfigureLogging(logging => logging.ClearProviders());
        }

        _host = hostBuilder.Build();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Created hidden; InterProcessService shows it once a page arrives.
        MainWindow = new MainWindow
        {
            Logger = _host.Services.GetRequiredService<ILogger<MainWindow>>(),
            DevToolsEnabled = _configuration.GetValue<bool>("LocalSettings:DevToolsEnabled"),
            TitleBarLogEnabled = _configuration.GetValue<bool>("LocalSettings:TitleBarLogEnabled")
        };
        // The host, and with it the pipe, starts only after MainWindow is assigned, so no pipe
        // call can arrive before the window exists.
        _host.Start();

        // With AlternativeAppCommunication the tray program writes the arguments to a file
        // instead of calling over the pipe; it may have written it before this process was up.
        if (_configuration.GetValue<bool>("LocalSettings:AlternativeAppCommunication"))
        {
            ProcessAppCommunicationFile();
            _fileSystemWatcher = new FileSystemWatcher(GarleVikEnvironment.AppDataFolder)
                                 {
                                     Filter = GarleVikEnvironment.AppCommunicationFile,
                                     NotifyFilter = NotifyFilters.LastWrite
                                 };
            // Changed is raised on a thread-pool thread, so ProcessAppCommunicationFile runs off
            // the UI thread.
            _fileSystemWatcher.Changed += (s, args) => ProcessAppCommunicationFile();
            _fileSystemWatcher.EnableRaisingEvents = true;
        }
    }

    private void ProcessAppCommunicationFile()
    {
        try
        {
            // A missing file is skipped quietly. Read errors, JSON errors and any error from
            // Process are caught and logged.
            if (File.Exists(GarleVikEnvironment.AppCommunicationFileIncludingPath))
            {
                var args = JsonSerializer.Deserialize<InterProcesArgs>(File.ReadAllText(GarleVikEnvironment.AppCommunicationFileIncludingPath));
                if (args != null)
                {
                    _host.Services.GetRequiredService<IInterProcessService>().Process(args);
                }
            }
        }
        catch (Exception ex)
        {
            _host.Services.GetRequiredService<ILogger<App>>().LogError(ex, "Could not read {file}", GarleVikEnvironment.AppCommunicationFile);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The watcher goes first, so no file event reaches the host while it stops. The stop then
        // waits at most five seconds, blocking the UI thread meanwhile.
        _fileSystemWatcher?.Dispose();
        _host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
        _host.Dispose();
        base.OnExit(e);
    }
}
