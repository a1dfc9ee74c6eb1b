// Stand-in for the organisation's server, which is not part of this project. It serves the calls
// the tray program and the shared library make, deciding every reply from data.json and from what
// it received. Start: dotnet run --project stubs/GarleVikServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarleVikServer;

public static class Server
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// Builds the server; the data file defaults to the data.json beside the program.
    /// </summary>
    public static WebApplication Create(string[] args, string? dataFile = null)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        var organizations = data["organizations"]!.AsArray().Select(org => org!.AsObject()).ToList();
        var sessions = new ConcurrentDictionary<Guid, JsonObject>();
        var devices = new ConcurrentDictionary<Guid, ConcurrentQueue<JsonNode?>>();
        var events = new ConcurrentDictionary<string, ConcurrentQueue<JsonNode?>>();

        var app = WebApplication.CreateBuilder(args).Build();

        // Names arrive comma-separated in a query or in the "userid" value of an event.
        string[] Names(string? userNames) =>
            (userNames ?? string.Empty).ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        List<JsonObject> OrganizationsOf(IEnumerable<string> names) =>
            organizations.Where(org => org["users"]!.AsArray().Any(user => names.Contains((string)user!))).ToList();

        JsonObject? Organization(string id) => organizations.FirstOrDefault(org => (string?)org["id"] == id);

        string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

        // The stored event URLs are relative; the reply makes them absolute on the host asked.
        JsonNode Configuration(JsonObject org, HttpRequest request)
        {
            var configuration = org["configuration"]!.DeepClone();
            var eventSettings = configuration["applicationSettings"]?["eventSettings"];
            foreach (var key in new[] { "v2Url", "url" })
            {
                if (eventSettings?[key] is JsonValue relative)
                {
                    eventSettings[key] = BaseUrl(request) + (string)relative!;
                }
            }
            return configuration;
        }

        IResult Error(int status, string code, string message) =>
            Results.Json(new { code, message, status = status.ToString() }, statusCode: status);

        app.MapGet("/api/v1/pelrenix/orgs/me", (string? userName, HttpRequest request) =>
            OrganizationsOf(Names(userName)).Select(org => new
            {
                name = (string?)org["name"],
                trayConfigUrl = $"{BaseUrl(request)}api/v1/orgs/{org["id"]}/tray"
            }));

        app.MapGet("/api/v1/orgs/{id}/tray", (string id, HttpRequest request) =>
            Organization(id) is { } org ? Results.Json(Configuration(org, request)) : Error(404, "UNKNOWN_ORG", $"No organisation {id}"));

        app.MapPost("/api/v2/tray/events/{id}", async (string id, HttpRequest request) =>
        {
            if (Organization(id) is not { } org)
            {
                return Error(404, "UNKNOWN_ORG", $"No organisation {id}");
            }

            var values = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(request.Body) ?? [];
            events.GetOrAdd(id, _ => new()).Enqueue(JsonSerializer.SerializeToNode(values));

            if (!OrganizationsOf(Names(values.GetValueOrDefault("userid"))).Contains(org))
            {
                return Error(401, "UNKNOWN_USER", "UNKNOWN_USER");
            }

            // A reported Wi-Fi must include one the organisation knows, where it names any.
            var known = org["wifi"]!.AsArray().Select(wifi => (string)wifi!).ToList();
            var reported = (values.GetValueOrDefault("wifi") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (known.Count > 0 && reported.Length > 0 && !reported.Any(known.Contains))
            {
                return Error(401, "NO_WIFI_MATCH", "NO_WIFI_MATCH");
            }

            return Results.Json(Configuration(org, request));
        });

        app.MapGet("/api/v2/tray/events/{id}", (string id) => events.GetValueOrDefault(id)?.ToArray() ?? []);

        app.MapPost("/api/v2/tray/sessions", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var names = body?["userName"]?.AsArray().Select(name => ((string?)name ?? string.Empty).ToLowerInvariant()).ToList() ?? [];
            var org = OrganizationsOf(names).FirstOrDefault();
            if (org is null)
            {
                return Error(401, "UNKNOWN_USER", "No organisation knows these users");
            }

            var sessionId = Guid.NewGuid();
            var session = new JsonObject
            {
                ["sessionId"] = sessionId,
                ["userId"] = names.First(name => org["users"]!.AsArray().Any(user => (string?)user == name)),
                ["orgId"] = (string?)org["id"]
            };
            sessions[sessionId] = session;
            return Results.Json(session);
        });

        app.MapPost("/api/v2/tray/sessions/{id:guid}/devices", async (Guid id, HttpRequest request) =>
        {
            if (!sessions.ContainsKey(id))
            {
                return Error(404, "UNKNOWN_SESSION", $"No session {id}");
            }

            devices.GetOrAdd(id, _ => new()).Enqueue(await JsonNode.ParseAsync(request.Body));
            return Results.Text("Device info sent to queue");
        });

        app.MapGet("/api/v2/tray/sessions/{id:guid}/devices", (Guid id) => devices.GetValueOrDefault(id)?.ToArray() ?? []);

        app.MapGet("/api/v1/flw/autoUpdate", (string? userName) =>
            OrganizationsOf(Names(userName)).FirstOrDefault() is { } org
                ? Results.Json(org["autoUpdate"])
                : Error(401, "UNKNOWN_USER", "UNKNOWN_USER"));

        return app;
    }
}
