using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RALDATIA.Client.Services;
using RALDATIA.Client.Settings;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Infrastructure.Exceptions;
using RALDATIA.Shared.Interfaces;

namespace RALDATIA.Tests;

/// <summary>
/// A desktop whose state the test sets (the real ones read the Windows registry).
/// </summary>
public class SettableDesktop : IVirtualDesktopFactory, IVirtualDesktopStatusService
{
    public bool Active { get; set; }
    public string Name => "Test desktop";
    public bool IsActive() => Active;
    public Event LockDesktopEvent => Event.Lock;
    public Event UnlockDesktopEvent => Event.Unlock;
    public IVirtualDesktopStatusService GetService() => this;
}

/// <summary>
/// The tray program's services joined as App joins them, without the window and the pipe.
/// </summary>
public class TrayProgram
{
    public TrayProgram(StubServer server, string organization, params string[] usernames)
    {
        var services = StubServer.Services(usernames);
        services.Configure<LocalSettings>(_ => { });
        services.AddSingleton<ICommunicationService, CommunicationService>();
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        services.AddSingleton<IDeviceService>(Devices);
        services.AddSingleton<IVirtualDesktopFactory>(Desktop);
        Provider = services.BuildServiceProvider();
        Server = server;
        Organization = organization;
    }

    public IServiceProvider Provider { get; }
    public StubServer Server { get; }
    public string Organization { get; }
    public SettableDeviceService Devices { get; } = new();
    public SettableDesktop Desktop { get; } = new();

    public T Get<T>() => Provider.GetRequiredService<T>();

    public async Task<DomainConfiguration> DownloadAsync() =>
        await Get<IApiService>().GetConfigurationDataAsync($"{Server.Url}api/v1/orgs/{Organization}/tray");

    public async Task<JsonArray> EventsReceivedAsync() => await Server.GetAsync($"api/v2/tray/events/{Organization}");
}

[Collection("stub")]
public class ConfigurationServiceTests(StubServer server)
{
    [Fact]
    public async Task DownloadedConfigurationSetsTheEventUrlAndTheApiDomain()
    {
        var tray = new TrayProgram(server, "north", "alice");
        var configurationService = tray.Get<IConfigurationService>();
        var updated = 0;
        configurationService.ConfigurationUpdated += (_, _) => updated++;

        Assert.True(configurationService.UpdateConfiguration(await tray.DownloadAsync()));

        Assert.Equal(server.Url + "api/v2/tray/events/north", configurationService.Url);
        Assert.Equal(server.Url, configurationService.DomainUrl);
        Assert.Equal(1, updated);
        // The session API is reached relative to the domain handed to ApiService.
        Assert.Equal(200, (await tray.Get<IApiService>().GetSessionIdAsync(["alice"])).HttpStatusCode);
    }

    [Fact]
    public async Task UrlIsTakenWhenV2UrlIsMissing()
    {
        var tray = new TrayProgram(server, "north", "alice");
        var configuration = await tray.DownloadAsync();
        configuration.ApplicationSettings.EventSettings.v2Url = null;

        Assert.True(tray.Get<IConfigurationService>().UpdateConfiguration(configuration));

        Assert.Equal(server.Url + "api/v1/tray/events/north", tray.Get<IConfigurationService>().Url);
    }

    [Fact]
    public async Task IncompleteConfigurationIsRefusedAndTheOldOneKept()
    {
        var tray = new TrayProgram(server, "north", "alice");
        var configurationService = tray.Get<IConfigurationService>();
        var good = await tray.DownloadAsync();
        configurationService.UpdateConfiguration(good);

        var incomplete = await tray.DownloadAsync();
        incomplete.ApplicationSettings.WindowSettings = null;
        Assert.False(configurationService.UpdateConfiguration(incomplete));
        Assert.False(configurationService.UpdateConfiguration(null));
        Assert.False(configurationService.UpdateConfiguration(new DomainConfiguration { ApplicationSettings = new ApplicationSettings() }));

        Assert.Same(good, configurationService.Configuration);
        Assert.Equal(server.Url + "api/v2/tray/events/north", configurationService.Url);
    }

    [Fact]
    public async Task EventUrlThatIsNoUrlIsAnInvalidUrl()
    {
        var tray = new TrayProgram(server, "north", "alice");
        var configuration = await tray.DownloadAsync();
        configuration.ApplicationSettings.EventSettings.v2Url = "events";

        Assert.Throws<InvalidURLException>(() => tray.Get<IConfigurationService>().UpdateConfiguration(configuration));
    }
}

[Collection("stub")]
public class EventSenderTests(StubServer server)
{
    private static async Task<TrayProgram> ConfiguredAsync(StubServer server, string organization, params string[] usernames)
    {
        var tray = new TrayProgram(server, organization, usernames);
        tray.Get<IConfigurationService>().UpdateConfiguration(await tray.DownloadAsync());
        return tray;
    }

    [Fact]
    public async Task EventCarriesTheValuesTheFormatsAskFor()
    {
        var tray = await ConfiguredAsync(server, "north", "Alice");
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "desk-17");
        Environment.SetEnvironmentVariable("GARLEVIK_TEST_FLOOR", "3");
        tray.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings.Formats.AddRange(
        [
            new EventFormat { Type = "env", Name = "floor", Var = "GARLEVIK_TEST_FLOOR" },
            new EventFormat { Type = "file", Name = "desk", Path = file },
            new EventFormat { Type = "unknown", Name = "ignored" }
        ]);

        Assert.Equal(ApplicationState.Running, await tray.Get<IEventSenderService>().SendSignInAsync());

        var sent = (await tray.EventsReceivedAsync()).Last()!;
        Assert.Equal("alice", (string)sent["userid"]);
        Assert.Equal(Environment.MachineName, (string)sent["device"]);
        Assert.Equal("signin", (string)sent["event"]);
        Assert.Equal("3", (string)sent["floor"]);
        Assert.Equal("desk-17", (string)sent["desk"]);
        Assert.Null(sent["ignored"]);
        // The reply's configuration replaces the one with the added formats.
        Assert.Equal(3, tray.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings.Formats.Count);

        // Formats without a device still make an event.
        tray.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings.Formats.RemoveAll(format => format.Name == "device");
        Assert.Equal(ApplicationState.Running, await tray.Get<IEventSenderService>().SendSignInAsync());
        Assert.Null((await tray.EventsReceivedAsync()).Last()!["device"]);
    }

    [Fact]
    public async Task RepliesMapToTheApplicationState()
    {
        var remote = await ConfiguredAsync(server, "north", "alice");
        remote.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings.Formats
            .Add(new EventFormat { Type = "env", Name = "wifi", Var = "GARLEVIK_TEST_WIFI" });
        Environment.SetEnvironmentVariable("GARLEVIK_TEST_WIFI", "cafe-guest");
        Assert.Equal(ApplicationState.Remote, await remote.Get<IEventSenderService>().SendSignInAsync());
        Assert.Equal(ApplicationState.Remote, remote.Get<IApplicationStateService>().CurrentApplicationState);

        var unknown = await ConfiguredAsync(server, "north", "mallory");
        Assert.Equal(ApplicationState.NotAuthorized, await unknown.Get<IEventSenderService>().SendSignInAsync());

        var gone = await ConfiguredAsync(server, "north", "alice");
        gone.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings.v2Url = server.Url + "api/v2/tray/events/west";
        gone.Get<IConfigurationService>().UpdateConfiguration(gone.Get<IConfigurationService>().Configuration);
        Assert.Equal(ApplicationState.Error, await gone.Get<IEventSenderService>().SendSignInAsync());

        // An unreachable server is tried a few times, then the state is Error.
        gone.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings.v2Url = "https://127.0.0.1:1/api/v2/tray/events/north";
        gone.Get<IConfigurationService>().UpdateConfiguration(gone.Get<IConfigurationService>().Configuration);
        Assert.Equal(ApplicationState.Error, await gone.Get<IEventSenderService>().SendSignInAsync().WaitAsync(TimeSpan.FromSeconds(30)));
    }
}

[Collection("stub")]
public class EventRuleTests(StubServer server)
{
    private async Task<TrayProgram> ConfiguredAsync(string organization)
    {
        var tray = new TrayProgram(server, organization, "carol");
        tray.Get<IConfigurationService>().UpdateConfiguration(await tray.DownloadAsync());
        return tray;
    }

    private static async Task<List<string>> NamesAsync(TrayProgram tray) =>
        (await tray.EventsReceivedAsync()).Select(sent => (string)sent!["eventname"] ?? (string)sent["event"]).ToList();

    [Fact]
    public async Task EventsNotInFireOnAreNotSent()
    {
        var tray = await ConfiguredAsync("south");
        var before = (await tray.EventsReceivedAsync()).Count;

        await tray.Get<IEventSenderService>().SendLockAsync(Event.Lock);
        await tray.Get<IEventSenderService>().SendShowMeAsync();

        Assert.Equal(before, (await tray.EventsReceivedAsync()).Count);
    }

    [Fact]
    public async Task HeartbeatRightAfterSignInIsNotSent()
    {
        var tray = await ConfiguredAsync("south");
        var sender = tray.Get<IEventSenderService>();
        var before = (await tray.EventsReceivedAsync()).Count;

        await sender.SendSignInAsync();
        Assert.Equal(ApplicationState.Running, await sender.SendHeartBeatAsync());

        Assert.Equal(before + 1, (await tray.EventsReceivedAsync()).Count);
    }

    [Fact]
    public async Task SignOutIsSentOnceUntilTheNextSignIn()
    {
        var tray = await ConfiguredAsync("north");
        var sender = tray.Get<IEventSenderService>();
        var before = (await NamesAsync(tray)).Count(name => name == "signout");

        sender.SendSignOutEvent();
        sender.SendSignOutEvent();
        await sender.SendSignInAsync();
        sender.SendSignOutEvent();

        Assert.Equal(before + 2, (await NamesAsync(tray)).Count(name => name == "signout"));
        Assert.Equal(Event.SignOut, sender.LastEvent);
    }

    [Fact]
    public void SignOutNeedsAConfiguration()
    {
        var tray = new TrayProgram(server, "north", "carol");

        tray.Get<IEventSenderService>().SendSignOutEvent();

        Assert.NotEqual(Event.SignOut, tray.Get<IEventSenderService>().LastEvent);
    }

    [Fact]
    public async Task UpdateCheckReturnsTheOrganisationsVersions()
    {
        var tray = await ConfiguredAsync("north");
        var communicationService = tray.Get<ICommunicationService>();

        var update = communicationService.CheckForUpdates(null);

        Assert.True(update.AutoUpdate);
        Assert.Equal("1.4.0", update.LatestVersion);
        Assert.Equal("1.2.0", update.MinRequiredVersion);
        Assert.Null(new TrayProgram(server, "north", "carol").Get<ICommunicationService>().CheckForUpdates(null));
        tray.Get<IConfigurationService>().Configuration.ApplicationSettings.EventSettings = null;
        Assert.Null(communicationService.CheckForUpdates(null));
    }

    [Fact]
    public async Task HeartbeatServiceSignsInAndSendsProbesWhenTheDesktopTurnsActive()
    {
        var tray = new TrayProgram(server, "north", "carol");
        var configuration = new InitializedConfiguration(tray.Get<IConfigurationService>());
        tray.Desktop.Active = true;
        tray.Devices.Computer = "heartbeat-pc";
        var heartbeat = ActivatorUtilities.CreateInstance<HeartbeatService>(tray.Provider, (IConfigurationService)configuration);
        var before = (await NamesAsync(tray)).Count(name => name == "signin");

        await heartbeat.StartAsync(default);
        configuration.Apply(await tray.DownloadAsync());
        var storage = tray.Get<IApplicationStorage>();
        for (var i = 0; i < 100 && (storage.GetValue("SessionId") is not { } id || (await server.GetAsync($"api/v2/tray/sessions/{id}/devices")).Count == 0); i++)
        {
            await Task.Delay(100);
        }
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await heartbeat.StopAsync(stop.Token).ContinueWith(_ => { });

        // Stopping ends the wait between heartbeats.
        Assert.True(heartbeat.ExecuteTask!.IsCompleted);
        Assert.Equal(before + 1, (await NamesAsync(tray)).Count(name => name == "signin"));
        var probes = await server.GetAsync($"api/v2/tray/sessions/{storage.GetValue("SessionId")}/devices");
        Assert.Equal("heartbeat-pc", (string)probes.Single()!["probes"]!["computer"]![0]!);
        Assert.Equal(ApplicationState.Running, tray.Get<IApplicationStateService>().CurrentApplicationState);
    }

    [Fact]
    public async Task HeartbeatServiceStopsWhileTheConfigurationIsAwaited()
    {
        var tray = new TrayProgram(server, "north", "carol");
        var heartbeat = ActivatorUtilities.CreateInstance<HeartbeatService>(tray.Provider, (IConfigurationService)new InitializedConfiguration(tray.Get<IConfigurationService>()));

        await heartbeat.StartAsync(default);
        // Lets the service reach its wait for the configuration, which never arrives.
        await Task.Delay(300);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await heartbeat.StopAsync(stop.Token).ContinueWith(_ => { });

        Assert.True(heartbeat.ExecuteTask!.IsCompleted);
    }
}

/// <summary>
/// The configuration service with its initialization done by the test: InitializeConfiguration
/// shows WPF dialogs, so it is not run here.
/// </summary>
public class InitializedConfiguration(IConfigurationService inner) : IConfigurationService
{
    public bool InitializationSucceeded { get; private set; }
    public void Apply(DomainConfiguration configuration) => InitializationSucceeded = inner.UpdateConfiguration(configuration);
    public DomainConfiguration? Configuration => inner.Configuration;
    public string? Url => inner.Url;
    public string? DomainUrl => inner.DomainUrl;
    public string? ConfigurationUrl => inner.ConfigurationUrl;
    public Task InitializeConfiguration(CancellationToken cancellationToken) => inner.InitializeConfiguration(cancellationToken);
    public bool UpdateConfiguration(DomainConfiguration? configuration) => inner.UpdateConfiguration(configuration);
    public event EventHandler? ConfigurationUpdated { add => inner.ConfigurationUpdated += value; remove => inner.ConfigurationUpdated -= value; }
}
