// Stand-ins for the HTTP servers the library talks to and that cannot be had here: a Consul agent
// (service registration), Zipkin (span collection) and the notification service (Collect). Each keeps
// what it receives in memory and gives it back.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Hosts;

public static class HttpStandIns
{
    public const string NotificationPath = "/api/v1/Collect/Collect/Collect";
    private static readonly JsonSerializerOptions AsIs = new();

    /// <summary>
    /// A Consul agent's service catalogue: register, deregister and list.
    /// </summary>
    public static WebApplication Consul(string url)
    {
        var app = Create(url);
        var services = new ConcurrentDictionary<string, JsonNode>();
        app.MapPut("/v1/agent/service/register", async (HttpRequest request) =>
        {
            var registration = (await JsonNode.ParseAsync(request.Body))!;
            var id = (string?)registration["ID"] ?? (string)registration["Name"]!;
            services[id] = registration;
            Console.WriteLine($"Consul: {id} kaydedildi");
            return Results.Ok();
        });
        app.MapPut("/v1/agent/service/deregister/{id}", (string id) =>
        {
            services.TryRemove(id, out _);
            Console.WriteLine($"Consul: {id} silindi");
            return Results.Ok();
        });
        app.MapGet("/v1/agent/services", () => Results.Json(services.ToDictionary(s => s.Key, s => new
        {
            ID = s.Key,
            Service = (string?)s.Value["Name"],
            Tags = s.Value["Tags"]?.DeepClone(),
            Meta = s.Value["Meta"]?.DeepClone(),
            Address = (string?)s.Value["Address"],
            Port = (int?)s.Value["Port"] ?? 0
        }), AsIs));
        return app;
    }

    /// <summary>
    /// Zipkin's collector: posted spans are kept and returned grouped by trace.
    /// </summary>
    public static WebApplication Zipkin(string url)
    {
        var app = Create(url);
        var spans = new ConcurrentQueue<JsonNode>();
        app.MapPost("/api/v2/spans", async (HttpRequest request) =>
        {
            foreach (var span in (await JsonNode.ParseAsync(request.Body))!.AsArray())
                spans.Enqueue(span!.DeepClone());
            return Results.Accepted();
        });
        app.MapGet("/api/v2/traces", () => Results.Json(spans.GroupBy(s => (string?)s["traceId"]).Select(g => g.ToArray()), AsIs));
        return app;
    }

    /// <summary>
    /// The notification service: each posted request is kept and printed; GET lists them.
    /// </summary>
    public static WebApplication Notification(string url)
    {
        var app = Create(url);
        var requests = new ConcurrentQueue<JsonNode>();
        app.MapPost(NotificationPath, async (HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!;
            requests.Enqueue(body);
            Console.WriteLine($"Bildirim: {body.ToJsonString()}");
            return Results.Ok();
        });
        app.MapGet(NotificationPath, () => Results.Json(requests, AsIs));
        return app;
    }

    private static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add(url);
        return app;
    }
}
