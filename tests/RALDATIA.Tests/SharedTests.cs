/*
 * Tests the shared library: Event names and equality, merging of user names across probes, content
 * equality of DeviceProbeValues, and how SessionService talks to the stub server. Each session
 * test builds a fresh provider from StubServer.Services. It swaps in a SettableDeviceService whose
 * Computer the test can change, and points IApiService at the shared server's URL before any
 * session call. The tests then read SessionId from in-memory storage and ask the server which
 * probes it holds for that id.
 */
using Microsoft.Extensions.DependencyInjection;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Domain;
using RALDATIA.Shared.Events;
using RALDATIA.Shared.Interfaces;

namespace RALDATIA.Tests;

public class EventTests
{
    [Fact]
    public void EventsAreNamedAndComparedByName()
    {
        // Fixes both the events returned by All and their order, each turned into its name by the
        // string cast.
        Assert.Equal(["signin", "heartbeat", "lock", "unlock", "showme", "hideme", "showcode", "signout"],
            Event.All().Select(e => (string)e));
        // A newly constructed SignInEvent equals the shared SignIn instance and hashes the same,
        // so equality goes by name, not by reference.
        Assert.True(new Event.SignInEvent() == Event.SignIn);
        Assert.Equal(Event.SignIn.GetHashCode(), new Event.SignInEvent().GetHashCode());
        Assert.False(Event.SignIn == Event.SignOut);
        Assert.False(Event.SignIn == null);
        // FireOn holds names, compared as strings.
        Assert.Contains(new List<string> { "lock", "signin" }, name => name == Event.SignIn);
        // Casting a null Event to string gives an empty string instead of throwing.
        Assert.Equal(string.Empty, (string)(Event)null);
    }
}

public class UsernameServiceTests
{
    [Fact]
    public void NamesAreLowerCasedSplitAndMergedSkippingFailingProbes()
    {
        // The probes report "Alice,BOB", a throwing probe, "bob" and "carol"; the expected list
        // shows splitting on commas, lower-casing, skipping the failure and dropping the repeated
        // "bob", in first-seen order.
        var service = StubServer.Services("Alice,BOB", null, "bob", "carol")
            .BuildServiceProvider().GetRequiredService<IUsernameService>();

        Assert.Equal(["alice", "bob", "carol"], service.GetUsernames());
    }
}

public class DeviceProbeValuesTests
{
    [Fact]
    public void EqualByContent()
    {
        var values = new DeviceProbeValues { Computer = ["pc1"], Mac = ["001122334455"] };

        // Leaving Wifi unset compares equal to setting it empty.
        Assert.True(values == new DeviceProbeValues { Computer = ["pc1"], Mac = ["001122334455"], Wifi = [] });
        Assert.False(values == new DeviceProbeValues { Computer = ["pc1"], Mac = ["001122334456"] });
        // The same value under Wifi instead of Mac is unequal, so each list is compared in its own
        // field.
        Assert.False(values == new DeviceProbeValues { Computer = ["pc1"], Wifi = ["001122334455"] });
        Assert.False(values == null);
    }
}

/// <summary>
/// Device values set by the test; each call returns a new instance, as DeviceService does.
/// </summary>
public class SettableDeviceService : IDeviceService
{
    public string Computer { get; set; } = "pc1";

    /// <summary>
    /// Returns a new instance on each call, so values from an earlier call keep their content when
    /// Computer changes later.
    /// </summary>
    public DeviceProbeValues GetDeviceProbeValues() => new() { Computer = [Computer] };
}

/// <summary>
/// Shares one StubServer with the other classes in the "stub" collection, which xUnit runs one
/// after another.
/// </summary>
[Collection("stub")]
public class SessionServiceTests(StubServer server)
{
    private readonly SettableDeviceService _devices = new();

    private IServiceProvider Provider()
    {
        var services = StubServer.Services("alice");
        services.AddSingleton<IDeviceService>(_devices);
        var provider = services.BuildServiceProvider();
        provider.GetRequiredService<IApiService>().UpdateDomain(server.Url);
        return provider;
    }

    private Task<int> ProbesReceived(string sessionId) =>
        server.GetAsync($"api/v2/tray/sessions/{sessionId}/devices").ContinueWith(t => t.Result.Count);

    [Fact]
    public async Task SessionIsRequestedAndStored()
    {
        var provider = Provider();

        await provider.GetRequiredService<ISessionService>().StartSessionAsync();

        var sessionId = provider.GetRequiredService<IApplicationStorage>().GetValue("SessionId");
        Assert.True(Guid.TryParse(sessionId, out _));
        // Starting a session sends no probes by itself.
        Assert.Equal(0, await ProbesReceived(sessionId));
    }

    [Fact]
    public async Task UnchangedProbesAreSkippedWithinTheIntervalAndChangedOnesSent()
    {
        var provider = Provider();
        var sessionService = provider.GetRequiredService<ISessionService>();

        await sessionService.SendDeviceProbesAsync();
        // Identical values sent again within the interval are skipped; after Computer becomes pc2
        // the third call is sent, so the server holds exactly pc1 then pc2.
        await sessionService.SendDeviceProbesAsync();
        _devices.Computer = "pc2";
        await sessionService.SendDeviceProbesAsync();

        var sessionId = provider.GetRequiredService<IApplicationStorage>().GetValue("SessionId");
        var received = await server.GetAsync($"api/v2/tray/sessions/{sessionId}/devices");
        Assert.Equal(["pc1", "pc2"], received.Select(probe => (string)probe!["probes"]!["computer"]![0]!));
    }

    [Fact]
    public async Task ExpiredSessionIsClearedAndRenewed()
    {
        var provider = Provider();
        var storage = provider.GetRequiredService<IApplicationStorage>();
        var expired = Guid.NewGuid().ToString();
        storage.SetValue("SessionId", expired);

        // The stored id is unknown to the server, so sending probes replaces it with a new
        // session; the counts show no probes stored under either id.
        await provider.GetRequiredService<ISessionService>().SendDeviceProbesAsync();

        var renewed = storage.GetValue("SessionId");
        Assert.NotEqual(expired, renewed);
        Assert.Equal(0, await ProbesReceived(renewed));
        Assert.Empty(await server.GetAsync($"api/v2/tray/sessions/{expired}/devices"));
    }

    [Fact]
    public void ApplicationStateIsTheSessionServicesState()
    {
        var provider = Provider();
        var changes = new List<ApplicationState>();
        provider.GetRequiredService<ISessionService>().ApplicationStateChanged += (_, state) => changes.Add(state);

        // One change through IApplicationStateService raises exactly one ApplicationStateChanged
        // on ISessionService.
        provider.GetRequiredService<IApplicationStateService>().SetApplicationState(ApplicationState.Running);

        Assert.Equal([ApplicationState.Running], changes);
    }

    [Fact]
    public async Task UnknownUserGetsNoSession()
    {
        // This name is not known to the stub server, so starting a session stores no SessionId.
        var services = StubServer.Services("mallory");
        var provider = services.BuildServiceProvider();
        provider.GetRequiredService<IApiService>().UpdateDomain(server.Url);

        await provider.GetRequiredService<ISessionService>().StartSessionAsync();

        Assert.Null(provider.GetRequiredService<IApplicationStorage>().GetValue("SessionId"));
    }
}
