using System.Net;
using System.Net.Sockets;
using System.Text;
using Grpc.Core;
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
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Hosting;
using Stubs.Hosts;
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Configurations;
using Telvenor.Helper.DbDiff;
using Telvenor.Helper.DistributedTracing;
using Telvenor.Helper.LogManagement;
using Telvenor.Helper.Middleware;

namespace Telvenor.Helper.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other.
/// RequestLoggingCarriesTheBodyText and RequestBodyLogWritesAFailingPostsBodyAndClaimsOnly replace
/// the static Log.Logger, so they must not overlap.
/// </summary>
[Collection(nameof(Sirali))]
public class MiddlewareTests
{
    /// <summary>
    /// Builds an app on the in-memory TestServer from the given services and pipeline. The returned
    /// client reaches it without a real port.
    /// </summary>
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
        /// <summary>
        /// Serilog may call Emit from several request threads at once, and List is not thread-safe.
        /// </summary>
        public void Emit(LogEvent logEvent) { lock (Olaylar) Olaylar.Add(logEvent); }
    }

    [Fact]
    public async Task RequestLoggingCarriesTheBodyText()
    {
        var toplayici = new Toplayici();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(toplayici).CreateLogger();
        // The request logging middleware takes DiagnosticContext from the services, so it must be
        // registered even in this bare app.
        var client = await Istemci(s => s.AddSingleton(new DiagnosticContext(null)), app =>
        {
            ConfigureLoggingServices.UseSerilogRequestLogging(app);
            app.Run(context => context.Response.WriteAsync("tamam"));
        });

        var request = new HttpRequestMessage(HttpMethod.Post, "/") { Content = new StringContent("{\"Ad\":\"govde\"}") };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "gizli");
        await client.SendAsync(request);
        // One request gives exactly one completion event. It must carry the body as text and the
        // bearer token masked as "***".
        var olay = Assert.Single(toplayici.Olaylar);
        Assert.Equal("{\"Ad\":\"govde\"}", Assert.IsType<ScalarValue>(olay.Properties["Body"]).Value);
        Assert.Equal("***", Assert.IsType<ScalarValue>(olay.Properties["Authorization"]).Value);
    }
    [Fact]
    public async Task RequestBodyLogWritesAFailingPostsBodyAndClaimsOnly()
    {
        var toplayici = new Toplayici();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(toplayici).CreateLogger();
        var client = await Istemci(s => s.AddSingleton(Yardimci.Ayarlar(("TelvenorLogging:AddRequestBody", "true"), ("TelvenorLogging:AddAuthorizationDetail", "true"))), app =>
        {
            app.UseTelvenorRequestBodyLogMiddleware();
            // Task.FromResult only wraps the status assignment into a Task. Only /hata answers
            // 400.
            app.Run(context => Task.FromResult(context.Response.StatusCode = context.Request.Path == "/hata" ? 400 : 200));
        });
        async Task Gonder(string yol)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, yol) { Content = new StringContent("govde") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Yardimci.Jwt(Yardimci.JwtKey, ("UserId", "12")));
            await client.SendAsync(request);
        }

        await Gonder("/tamam");
        // A successful post writes nothing, even with body and authorization logging switched on.
        Assert.Empty(toplayici.Olaylar);
        await Gonder("/hata");
        // The failing post writes two events, the body first and the token's claims second.
        Assert.Equal(2, toplayici.Olaylar.Count);
        Assert.Equal("Request Body: \"govde\"", toplayici.Olaylar[0].RenderMessage());
        // The claims come out as JSON that is itself quoted in the rendered message, hence the
        // escaped quotes.
        Assert.Contains("\\\"Type\\\":\\\"UserId\\\",\\\"Value\\\":\\\"12\\\"", toplayici.Olaylar[1].RenderMessage());
    }

    /// <summary>
    /// A gRPC service bound in code: deneme.Selam/Ver answers "Selam " and the text it gets.
    /// </summary>
    [BindServiceMethod(typeof(SelamServisi), nameof(BindService))]
    public class SelamServisi
    {
        private static readonly Marshaller<string> Metin = Marshallers.Create(Encoding.UTF8.GetBytes, Encoding.UTF8.GetString);

        /// <summary>
        /// ASP.NET Core gRPC looks the method up by the name "Ver" on the service type, so the
        /// handler passed here is not used.
        /// </summary>
        public static void BindService(ServiceBinderBase binder, SelamServisi servis) =>
            binder.AddMethod(new Method<string, string>(MethodType.Unary, "deneme.Selam", "Ver", Metin, Metin), (UnaryServerMethod<string, string>)null!);

        public virtual Task<string> Ver(string ad, ServerCallContext context) => Task.FromResult("Selam " + ad);
    }

    [Fact]
    public async Task GrpcWebCallIsAnsweredAndItsPathAllowsAnyOrigin()
    {
        var ayarlar = Yardimci.Ayarlar(("TokensJwt:Key", Yardimci.JwtKey));
        var client = await Istemci(s =>
        {
            s.AddTelvenorBase<Example.Models.OrnekDbContext>(ayarlar, "Deneme", "Telvenor.Model.General", "Deneme", grpcEnable: true);
            s.AddJWT(ayarlar);
        }, app => app.UseTelvenorBase<SelamServisi>(app.Environment, ayarlar, "Deneme", grpcEnable: true));

        // A gRPC-web frame has one flag byte (0, uncompressed), a four-byte big-endian length
        // (here 3) and then the message, "Ali".
        var cerceve = new byte[] { 0, 0, 0, 0, 3 }.Concat("Ali"u8.ToArray()).ToArray();
        var cevap = await client.PostAsync("/deneme.Selam/Ver", new ByteArrayContent(cerceve) { Headers = { ContentType = new("application/grpc-web") } });
        var govde = await cevap.Content.ReadAsByteArrayAsync();
        // The reply's length is read from its last length byte only. That is enough because "Selam
        // Ali" is 9 bytes.
        Assert.Equal("Selam Ali", Encoding.UTF8.GetString(govde, 5, govde[4]));

        var onUcus = new HttpRequestMessage(HttpMethod.Options, "/deneme.Selam/Ver");
        onUcus.Headers.Add("Origin", "http://baska.example");
        onUcus.Headers.Add("Access-Control-Request-Method", "POST");
        Assert.Equal("*", (await client.SendAsync(onUcus)).Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public void AddTelvenorBaseKeepsCamelCaseWhenAskedAndAddJwtNeedsAKey()
    {
        var ayarlar = Yardimci.Ayarlar();
        var servisler = new ServiceCollection().AddTelvenorBase<Example.Models.OrnekDbContext>(ayarlar, "Deneme", "Telvenor.Model.General", "Deneme", setPropertyNamingPolicy: false);
        // Even with setPropertyNamingPolicy false, MVC's own default policy stays camel case.
        Assert.Same(JsonNamingPolicy.CamelCase, servisler.BuildServiceProvider().GetRequiredService<IOptions<Microsoft.AspNetCore.Mvc.JsonOptions>>().Value.JsonSerializerOptions.PropertyNamingPolicy);
        // These settings have no TokensJwt:Key, so AddJWT must throw.
        Assert.StartsWith("9:", Assert.Throws<Exception>(() => servisler.AddJWT(ayarlar)).Message);
    }

    [Fact]
    public async Task ExampleInProductionRegistersWithConsul()
    {
        await using var consul = HttpStandIns.Consul("http://127.0.0.1:0");
        await consul.StartAsync();
        // Binding to port 0 makes the OS pick a free port, which is then released for the example
        // service to take.
        var dinleyici = new TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        var port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
        dinleyici.Stop();

        // The content root is the example folder, five levels above the test output. Zipkin is
        // switched off so that no collector is needed.
        using var ornek = Example.Program.CreateHostBuilder([$"--contentRoot={Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../example"))}",
            "--environment=Production", $"--urls=http://127.0.0.1:{port}", $"--ConsulConfig:Port={new Uri(consul.Urls.First()).Port}", "--Zipkin:Active=false"]).Build();
        await ornek.StartAsync();
        // The example registers itself under the id "ornek-1".
        var kayit = JsonNode.Parse(await new HttpClient().GetStringAsync(consul.Urls.First() + "/v1/agent/services"))!["ornek-1"]!;
        Assert.Equal(("ornek", "127.0.0.1", port), ((string?)kayit["Service"], (string?)kayit["Address"], (int)kayit["Port"]!));
        await ornek.StopAsync();
    }
}

public class GraylogTests
{
    [Fact]
    public async Task ConfigureLoggingGraylogSendsGelfToGraylogHostAndNeedsIt()
    {
        // Only GraylogHost is configured, so the datagram arrives here only if the port defaults
        // to 12201.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 12201));
        using var host = new HostBuilder().ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?> { ["GraylogHost"] = "127.0.0.2" }))
            .ConfigureLoggingGraylog().Build();
        host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Deneme").LogWarning("graylog'a giden");
        var gelf = JsonNode.Parse((await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer)!;
        // Warning maps to syslog level 4.
        Assert.Equal(("graylog'a giden", 4, "Deneme"), ((string?)gelf["short_message"], (int)gelf["level"]!, (string?)gelf["_logger"]));

        // Without GraylogHost, building the host fails instead of logging nowhere.
        var hata = Assert.Throws<Exception>(() => new HostBuilder().ConfigureLoggingGraylog().Build());
        Assert.StartsWith("AppSetting.json üzerinde GraylogHost", hata.Message);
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
        // DbInfo is seeded for these businesses and for 601. Business 42 is left without DbInfo
        // for CrudCallWithoutDbInfoStoresTheTemplateAndAnswers406.
        foreach (var isletme in new[] { 101, 102, 201, 301, 401 }) await noSql.SetString($"DbInfo:{isletme}", Veritabani("Ornek"), null);
        await noSql.SetString("DbInfo:601", Veritabani("Bos"), null);
        // Brings the Ornek database up to the model of the assembly holding Urun before the
        // service starts.
        await new DbDiffManager(Veritabani("Ornek") + ";Encrypt=false").DbUpdate(typeof(Example.Models.Urun));
        var builder = WebApplication.CreateSlimBuilder();
        Hedef = builder.Build();
        Hedef.Urls.Add("http://127.0.0.1:0");
        // Fresh JsonSerializerOptions keep the name "Ad" in Pascal case, which the test reads back
        // as sonuc["Ad"].
        Hedef.MapPost("/tamam", () => Results.Json(new { Ad = "tamam" }, new JsonSerializerOptions()));
        Hedef.MapPost("/hata", () => Results.Text("hedef bozuk", statusCode: 500));
        // Records each rollback body so that a test can check it was called, and with what.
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
            // A startup filter adds IzlemeUcu around the example's own pipeline without changing
            // Program.
            b.ConfigureServices(s => s.AddTransient<IStartupFilter, IzlemeUcu>());
        });
    }

    public async Task DisposeAsync()
    {
        // The service is stopped before the servers it talks to.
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
            // next(app) runs first, so the example's pipeline, tracing included, sits in front of
            // this terminal handler.
            next(app);
            app.Run(async context =>
            {
                // Without a geri query value this is null, so the call has no rollback.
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
        // The token is signed with another key, so it must be refused, even though it carries an
        // IsletmeId.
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
        // The first call without DbInfo stores a template connection string under DbInfo:42.
        Assert.Equal("Data Source=sqlserver.example;Initial Catalog=GalbeLor", await Yardimci.NoSql(servis.Mongo.Port).GetString("DbInfo:42"));
        var ikinci = new HttpRequestMessage(HttpMethod.Get, "/api/v1/Urun") { Headers = { Authorization = request.Headers.Authorization } };
        // The template being present does not make the call work; it still answers 406.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await client.SendAsync(ikinci)).StatusCode);
    }

    [Fact]
    public async Task TracedCallTagsItsSpanAndAFailureCallsTheRollback()
    {
        var hedef = servis.Hedef.Urls.First();
        var sonuc = await client.GetFromJsonAsync<Dictionary<string, string>>($"/izle?url={hedef}/tamam");
        Assert.Equal("tamam", sonuc!["Ad"]);

        JsonNode? span = null;
        // Spans reach the collector asynchronously, so this polls up to 50 times, 100 ms apart,
        // for about 5 s.
        for (var i = 0; i < 50 && span == null; i++, await Task.Delay(100))
            span = JsonNode.Parse(await new HttpClient().GetStringAsync(servis.Zipkin.Urls.First() + "/api/v2/traces"))!.AsArray()
                .SelectMany(t => t!.AsArray()).FirstOrDefault(s => (string?)s!["tags"]?["Url"] == $"{hedef}/tamam");
        Assert.NotNull(span);
        // The traced call's tags land on the request's SERVER span. The token is masked and the
        // target's status is recorded.
        Assert.Equal(("SERVER", "***", "{\"Ad\":\"model\"}", "200"), ((string?)span!["kind"], (string?)span["tags"]!["Authorization"], (string?)span["tags"]!["Model"], (string?)span["tags"]!["http.status_code"]));

        var hata = await client.GetAsync($"/izle?url={hedef}/hata&geri={hedef}/geri");
        Assert.Equal(HttpStatusCode.InternalServerError, hata.StatusCode);
        // A failing target comes back as 500 carrying the target's own text.
        Assert.Equal("hedef bozuk", (await hata.Content.ReadFromJsonAsync<HttpTelvenorHata>())!.Message);
        // The rollback target is called exactly once, with the rollback model.
        Assert.Equal(new[] { "{\"Ad\":\"geri\"}" }, servis.GeriAlmalar);
    }
}
