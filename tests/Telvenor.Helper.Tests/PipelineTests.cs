using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Stubs.Hosts;
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.DbDiff;
using Telvenor.Helper.DistributedTracing;
using Telvenor.Helper.LogManagement;
using Telvenor.Helper.Middleware;

namespace Telvenor.Helper.Tests;

[Collection(nameof(Sirali))]
public class MiddlewareTests
{
    private static async Task<HttpClient> Istemci(Action<IServiceCollection> servisler, Action<WebApplication> hat)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        servisler(builder.Services);
        var app = builder.Build();
        hat(app);
        await app.StartAsync();
        return app.GetTestClient();
    }

    [Fact]
    public async Task AlphaMiddlewareBuiltWithOptionsWritesTelvenorErrorsAsJson()
    {
        var client = await Istemci(_ => { }, app =>
        {
            app.UseSwaggerUI(new AlphaBuilderOptions());
            app.Run(_ => throw new TelvenorException<HelperHataKods>(HelperHataKods.NoSqlUzerindeDBInfoBilgisi));
        });

        var response = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.NotAcceptable, response.StatusCode);
        Assert.Equal(3008, (await response.Content.ReadFromJsonAsync<HttpTelvenorHata>())!.HataKod);
    }

    private sealed class Toplayici : ILogEventSink
    {
        public List<LogEvent> Olaylar { get; } = new();
        public void Emit(LogEvent logEvent) { lock (Olaylar) Olaylar.Add(logEvent); }
    }

    [Fact]
    public async Task RequestLoggingCarriesTheBodyText()
    {
        var toplayici = new Toplayici();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(toplayici).CreateLogger();
        var client = await Istemci(s => s.AddSingleton(new DiagnosticContext(null)), app =>
        {
            ConfigureLoggingServices.UseSerilogRequestLogging(app);
            app.Run(context => context.Response.WriteAsync("tamam"));
        });

        await client.PostAsync("/", new StringContent("{\"Ad\":\"govde\"}"));
        var body = Assert.IsType<ScalarValue>(Assert.Single(toplayici.Olaylar).Properties["Body"]);
        Assert.Equal("{\"Ad\":\"govde\"}", body.Value);
    }
}

/// <summary>
/// The example service on a test host, with the MongoDB and Zipkin stand-ins and a target for the
/// traced calls, each on a free port.
/// </summary>
public sealed class OrnekServis : IAsyncLifetime
{
    public MongoStandIn Mongo { get; } = new MongoStandIn("127.0.0.1", 0).Start();
    public SqlServerStandIn SqlServer { get; } = new SqlServerStandIn("127.0.0.1", 0).Start();
    public string Veritabani(string katalog) => $"Data Source=127.0.0.1,{SqlServer.Port};Initial Catalog={katalog}";
    public TSqlContext Ornek => new(Veritabani("Ornek") + ";Encrypt=false");
    public WebApplication Zipkin { get; } = HttpStandIns.Zipkin("http://127.0.0.1:0");
    public WebApplication Hedef { get; private set; } = null!;
    public List<string> GeriAlmalar { get; } = new();
    public WebApplicationFactory<Example.Program> Factory { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await Zipkin.StartAsync();
        await Ornek.ExecuteAsync(File.ReadAllText("Schema.sql"));
        var noSql = Yardimci.NoSql(Mongo.Port);
        foreach (var isletme in new[] { 101, 102, 201, 301, 401 }) await noSql.SetString($"DbInfo:{isletme}", Veritabani("Ornek"), null);
        await noSql.SetString("DbInfo:601", Veritabani("Bos"), null);
        await new DbDiffManager(Veritabani("Ornek") + ";Encrypt=false").DbUpdate(typeof(Example.Models.Urun));
        var builder = WebApplication.CreateSlimBuilder();
        Hedef = builder.Build();
        Hedef.Urls.Add("http://127.0.0.1:0");
        Hedef.MapPost("/tamam", () => Results.Json(new { Ad = "tamam" }, new JsonSerializerOptions()));
        Hedef.MapPost("/hata", () => Results.Text("hedef bozuk", statusCode: 500));
        Hedef.MapPost("/geri", async (HttpRequest r) => { GeriAlmalar.Add(await new StreamReader(r.Body).ReadToEndAsync()); return Results.Json(new { Ad = "geri" }); });
        await Hedef.StartAsync();

        Factory = new WebApplicationFactory<Example.Program>().WithWebHostBuilder(b =>
        {
            b.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Telvenor.Data:MongoPort"] = Mongo.Port.ToString(),
                ["Zipkin:Url"] = Zipkin.Urls.First(),
                ["ConnectionStrings:MSSQLConnection"] = Veritabani("Ornek") + ";Encrypt=false",
                ["Log"] = "true",
                ["LogError"] = "true"
            }));
            b.ConfigureServices(s => s.AddTransient<IStartupFilter, IzlemeUcu>());
        });
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Hedef.DisposeAsync();
        await Zipkin.DisposeAsync();
        Mongo.Dispose();
        SqlServer.Dispose();
    }

    /// <summary>
    /// A request no controller takes reaches this end of the pipeline, inside the request's span:
    /// /izle?url=...&amp;geri=... makes a traced call through IDistributedTracingService.
    /// </summary>
    private sealed class IzlemeUcu : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            next(app);
            app.Run(async context =>
            {
                var sonuc = await context.RequestServices.GetRequiredService<IDistributedTracingService>().CreateTracing<Dictionary<string, string>>(
                    context.Request.Query["url"]!, "Bearer gizli", "{\"Ad\":\"model\"}", context.Request.Query["geri"], "{\"Ad\":\"geri\"}");
                await context.Response.WriteAsJsonAsync(sonuc.Result);
            });
        };
    }
}

[Collection(nameof(Sirali))]
public partial class ExampleServiceTests(OrnekServis servis) : IClassFixture<OrnekServis>
{
    private readonly HttpClient client = servis.Factory.CreateClient();

    [Fact]
    public async Task HealthCheckAndSwaggerDocument()
    {
        Assert.Equal("Healthy", await client.GetStringAsync("/api/v1/consulcheck"));
        var paths = JsonNode.Parse(await client.GetStringAsync("/swagger/v1/swagger.json"))!["paths"]!.AsObject();
        Assert.Contains("/api/v1/Urun/{Id}", paths.Select(p => p.Key));
        Assert.Contains("/api/v1/OrnekOptions/GetOption", paths.Select(p => p.Key));
    }

    [Fact]
    public async Task CorsPolicyAllowsAnyOrigin()
    {
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/v1/Webhook/IslemYap");
        request.Headers.Add("Origin", "http://baska.example");
        request.Headers.Add("Access-Control-Request-Method", "POST");
        var response = await client.SendAsync(request);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task WebhookHandlesItsSourceAndAnUnknownOneComesBackAsJson500()
    {
        var tamam = await client.PostAsJsonAsync("/api/v1/Webhook/IslemYap", new { Source = "Ornek" });
        Assert.Equal("İşlendi", (string?)JsonNode.Parse(await tamam.Content.ReadAsStringAsync())!["Sonuc"]);

        var hata = await client.PostAsJsonAsync("/api/v1/Webhook/IslemYap", new { Source = "Bilinmeyen" });
        Assert.Equal(HttpStatusCode.InternalServerError, hata.StatusCode);
        Assert.Equal("application/json", hata.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("Bilinmeyen", (await hata.Content.ReadFromJsonAsync<HttpTelvenorHata>())!.Message);
    }

    [Fact]
    public async Task JwtAuthenticationRefusesMissingAndForeignTokens()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/v1/Urun")).StatusCode);
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Urun");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Yardimci.Jwt("baska-bir-servisin-otuz-iki-baytlik-anahtari!!", ("IsletmeId", "1")));
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task CrudCallWithoutDbInfoStoresTheTemplateAndAnswers406()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Urun");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Yardimci.Jwt(Yardimci.JwtKey, ("UserId", "3"), ("IsletmeId", "42")));
        var response = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.NotAcceptable, response.StatusCode);
        Assert.Equal(HelperHataKods.NoSqlUzerindeDBInfoBilgisi, (await response.Content.ReadFromJsonAsync<HttpTelvenorHata>())!.HataKod);
        Assert.Equal("Data Source=sqlserver.example;Initial Catalog=GalbeLor", await Yardimci.NoSql(servis.Mongo.Port).GetString("DbInfo:42"));
    }

    [Fact]
    public async Task TracedCallTagsItsSpanAndAFailureCallsTheRollback()
    {
        var hedef = servis.Hedef.Urls.First();
        var sonuc = await client.GetFromJsonAsync<Dictionary<string, string>>($"/izle?url={hedef}/tamam");
        Assert.Equal("tamam", sonuc!["Ad"]);

        JsonNode? span = null;
        for (var i = 0; i < 50 && span == null; i++, await Task.Delay(100))
            span = JsonNode.Parse(await new HttpClient().GetStringAsync(servis.Zipkin.Urls.First() + "/api/v2/traces"))!.AsArray()
                .SelectMany(t => t!.AsArray()).FirstOrDefault(s => (string?)s!["tags"]?["Url"] == $"{hedef}/tamam");
        Assert.NotNull(span);
        Assert.Equal(("SERVER", "***", "{\"Ad\":\"model\"}", "200"), ((string?)span!["kind"], (string?)span["tags"]!["Authorization"], (string?)span["tags"]!["Model"], (string?)span["tags"]!["http.status_code"]));

        var hata = await client.GetAsync($"/izle?url={hedef}/hata&geri={hedef}/geri");
        Assert.Equal(HttpStatusCode.InternalServerError, hata.StatusCode);
        Assert.Equal("hedef bozuk", (await hata.Content.ReadFromJsonAsync<HttpTelvenorHata>())!.Message);
        Assert.Equal(new[] { "{\"Ad\":\"geri\"}" }, servis.GeriAlmalar);
    }
}
