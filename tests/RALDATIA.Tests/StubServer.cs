using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using RALDATIA.Shared;
using RALDATIA.Shared.Interfaces;

namespace RALDATIA.Tests;

/// <summary>
/// The organisation's stand-in server on a free loopback port, also set as http_proxy so that the
/// fixed organisation lookup host reaches it. Tests that send requests share it.
/// </summary>
public sealed class StubServer : IAsyncLifetime
{
    private WebApplication _app;

    public string Url { get; private set; }

    public async Task InitializeAsync()
    {
        _app = GarleVikServer.Server.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        Url = _app.Urls.First() + "/";
        Environment.SetEnvironmentVariable("http_proxy", Url);
    }

    public Task DisposeAsync() => _app.DisposeAsync().AsTask();

    public async Task<JsonArray> GetAsync(string path) =>
        (await new HttpClient().GetFromJsonAsync<JsonArray>(Url + path))!;

    /// <summary>
    /// The shared services as AddShared joins them, with the given user name probes and the
    /// Windows registry storage replaced by memory.
    /// </summary>
    public static ServiceCollection Services(params string[] usernames)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddHttpClient();
        services.AddShared();
        services.AddSingleton<IApplicationStorage, MemoryStorage>();
        services.AddSingleton(usernames.Select(name => (IUsernameProbe)new FixedUsernameProbe(name)).ToArray());
        return services;
    }
}

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubServer>
{
}

public class MemoryStorage : IApplicationStorage
{
    private readonly Dictionary<string, string?> _values = [];

    public string? GetValue(string key, string? defaultValue = null) =>
        string.IsNullOrEmpty(_values.GetValueOrDefault(key)) ? defaultValue : _values[key];

    public void SetValue(string key, string? value) => _values[key] = value;
}

/// <summary>
/// A user name probe reporting a fixed value; null makes it throw.
/// </summary>
public class FixedUsernameProbe(string? username) : IUsernameProbe
{
    public string Username => username ?? throw new InvalidOperationException("probe failed");
}
