using Microsoft.Extensions.DependencyInjection;
using RALDATIA.Shared.Api;
using RALDATIA.Shared.Devices;
using RALDATIA.Shared.Interfaces;

namespace RALDATIA.Tests;

[Collection("stub")]
public class ApiServiceTests(StubServer server)
{
    private readonly IApiService _api = StubServer.Services().BuildServiceProvider().GetRequiredService<IApiService>();

    [Fact]
    public async Task OrganizationsOfAUserComeFromTheFixedHostThroughTheProxy()
    {
        Assert.Equal(["http://client.example/api/v1/orgs/north/tray"], (await _api.GetOrganizations("alice")).Select(org => org.TrayConfigUrl));
        Assert.Equal(["Garlevik North", "Garlevik South"], (await _api.GetOrganizations("dave,carol")).Select(org => org.ToString()));
        Assert.Empty(await _api.GetOrganizations("mallory"));
    }

    [Fact]
    public async Task ConfigurationIsDownloadedOrNull()
    {
        var configuration = await _api.GetConfigurationDataAsync(server.Url + "api/v1/orgs/south/tray");

        Assert.Equal(server.Url + "api/v2/tray/events/south", configuration.ApplicationSettings.EventSettings.v2Url);
        Assert.Equal(120, configuration.ApplicationSettings.EventSettings.HeartBeatTimeout);
        Assert.Equal(["signin", "signout"], configuration.ApplicationSettings.EventSettings.FireOn);
        Assert.Equal("machineid", configuration.ApplicationSettings.EventSettings.Formats[0].Type);
        Assert.Equal(800, configuration.ApplicationSettings.WindowSettings.Width);
        Assert.Equal("showWindow", configuration.ApplicationActions[0].Action);
        Assert.NotNull(configuration.ApplicationSettings.TraySettings);

        Assert.Null(await _api.GetConfigurationDataAsync(server.Url + "api/v1/orgs/west/tray"));
        Assert.Null(await _api.GetConfigurationDataAsync("http://127.0.0.1:1/"));
    }

    [Fact]
    public async Task SessionIsGivenToAKnownUserAndRefusedWithTheErrorShape()
    {
        _api.UpdateDomain(server.Url);

        var session = Assert.IsType<SessionUserResponse>(await _api.GetSessionIdAsync(["dave", "bob"]));
        Assert.Equal("bob", session.UserId);
        Assert.Equal("south", session.OrganisationId);

        var refused = Assert.IsType<SessionResponse>(await _api.GetSessionIdAsync(["mallory"]));
        Assert.Equal(401, refused.HttpStatusCode);
        Assert.Equal("UNKNOWN_USER", refused.Code);
    }

    [Fact]
    public async Task DeviceProbesAreAcceptedForAKnownSessionOnly()
    {
        _api.UpdateDomain(server.Url);
        var session = (SessionUserResponse)await _api.GetSessionIdAsync(["alice"]);
        var probe = new DeviceProbe { Probes = new DeviceProbeValues { Virtual = ["rdp"], Computer = ["thin-client"] } };

        Assert.Equal("200", (await _api.SendDeviceProbesAsync(session.SessionId, probe)).Code);
        Assert.Equal(404, (await _api.SendDeviceProbesAsync(Guid.NewGuid(), probe)).HttpStatusCode);

        var received = Assert.Single(await server.GetAsync($"api/v2/tray/sessions/{session.SessionId}/devices"));
        Assert.Equal("thin-client", (string)received!["probes"]!["computer"]![0]!);
    }
}
