using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Alpha.UyeYonetim.Api;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stubs.Hosts;
using Telvenor.Data;
using Telvenor.Model.General;

namespace Telvenor.Helper.Tests;

public class NoSqlServiceTests : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and Start returns the running instance,
    /// so the field initialiser can chain it; the constructor then reads the real port back from
    /// it.
    /// </summary>
    private readonly MongoStandIn mongo = new MongoStandIn("127.0.0.1", 0).Start();
    private readonly NoSqlService service;

    public NoSqlServiceTests()
    {
        service = Yardimci.NoSql(mongo.Port);
    }

    public void Dispose() => mongo.Dispose();

    [Fact]
    public async Task SetGetOverwriteAndDelete()
    {
        // A null expiry stores the value without a time limit, so the Get right after it must find
        // it.
        await service.Set("t", new TokenInfo { UserId = 7 }, null);
        Assert.Equal(7, (await service.Get<TokenInfo>("t"))!.UserId);

        await service.SetString("s", "bir", 60);
        // A second SetString on the same key must replace the first value rather than add a second
        // entry, so the read returns "iki".
        await service.SetString("s", "iki", 60);
        Assert.Equal("iki", await service.GetString("s"));

        await service.KeyDelete("s");
        Assert.Null(await service.GetString("s"));
    }

    [Fact]
    public async Task ExpiredKeyReadsAsNullAndCollectionsStayApart()
    {
        // An expiry of -1 seconds is already in the past, so the following read must treat the key
        // as missing and return null.
        await service.SetString("k", "eski", -1);
        Assert.Null(await service.GetString("k"));

        await service.SetString("k", "ana", null);
        // The fourth argument names a separate collection, so the same key "k" holds "ana" in the
        // default collection and "token" in "authToken" without one overwriting the other.
        await service.SetString("k", "token", null, "authToken");
        Assert.Equal("ana", await service.GetString("k"));
        Assert.Equal("token", await service.GetString("k", "authToken"));
    }

    [Fact]
    public async Task TokenValidateMiddlewarePassesCachedTokensAndExceptedPaths()
    {
        var bilinen = Yardimci.Jwt(Yardimci.JwtKey, ("UserId", "1"));
        // The middleware can accept a bearer token in two ways: its raw JWT is cached under
        // "Token:" plus the token, or its AuthToken claim value is cached under "AuthToken:" plus
        // that value. Both entries live in the "authToken" collection.
        await service.Set("Token:" + bilinen, new ParsedTokenDto { UserId = 1 }, null, "authToken");
        await service.Set("AuthToken:bilinen", new ParsedTokenDto { UserId = 1 }, null, "authToken");
        using var host = await TestHost(app => app.UseMiddleware<TokenValidateMiddleware>());
        var client = host.GetTestClient();

        async Task<HttpStatusCode> Durum(string yol, string? token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, yol);
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return (await client.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await Durum("/api/Veri", bilinen));
        Assert.Equal(HttpStatusCode.OK, await Durum("/api/Veri", Yardimci.Jwt(Yardimci.JwtKey, ("AuthToken", "bilinen"))));
        // The token is validly signed, but no "AuthToken:bilinmeyen" entry exists, so the
        // middleware must still answer 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Durum("/api/Veri", Yardimci.Jwt(Yardimci.JwtKey, ("AuthToken", "bilinmeyen"))));
        Assert.Equal(HttpStatusCode.Unauthorized, await Durum("/api/Veri", null));
        // "/api/PanoIzle" is let through with no token, but "/api/Veri/SeansIzle1" is still
        // refused. The path exception therefore covers only that specific route, not everything
        // that shares its wording.
        Assert.Equal(HttpStatusCode.OK, await Durum("/api/PanoIzle", null));
        Assert.Equal(HttpStatusCode.Unauthorized, await Durum("/api/Veri/SeansIzle1", null));
    }

    private async Task<IHost> TestHost(Action<IApplicationBuilder> pipeline)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Registering the test's own instance as the singleton makes the middleware read the
        // entries the test just wrote.
        builder.Services.AddSingleton<INoSqlService>(service);
        var app = builder.Build();
        pipeline(app);
        // The terminal handler always writes "tamam" with status 200. Any OK status therefore
        // means the middleware passed the request on, and any 401 came from the middleware itself.
        // The pipeline callback runs before this line, so the middleware sits in front of the
        // handler.
        app.Run(context => context.Response.WriteAsync("tamam"));
        await app.StartAsync();
        return app;
    }
}

public class RedisCacheServiceTests
{
    private readonly RedisCacheService service = new(Yardimci.Ayarlar(("RedisConfig:Host", "127.0.0.1"), ("RedisConfig:Port", "6379")));

    [Fact]
    public async Task SetGetDeleteAndMissingKey()
    {
        // The GUID suffix keeps keys unique, so repeated or concurrent runs against the shared
        // server never read each other's data.
        var anahtar = "test:" + Guid.NewGuid();
        await service.Set(anahtar, new TokenInfo { Source = "redis" }, 60);
        Assert.Equal("redis", (await service.Get<TokenInfo>(anahtar))!.Source);

        await service.SetString(anahtar, "metin", 60);
        Assert.Equal("metin", await service.GetString(anahtar));

        // KeyDelete returns synchronously and reports true when a key was removed.
        Assert.True(service.KeyDelete(anahtar));
        Assert.Null(await service.GetString(anahtar));
        Assert.Null(await service.Get<TokenInfo>("test:yok:" + Guid.NewGuid()));
    }
}

/// <summary>
/// NotificationEventCache.WaitingMessages is static, so running alongside another test that uses
/// the queue would mix their messages.
/// </summary>
[Collection(nameof(Sirali))]
public class NotificationEventServicesTests
{
    /// <summary>
    /// A sealed subclass that passes the configuration straight to the base constructor, so the
    /// test can create the service from an in-memory configuration.
    /// </summary>
    private sealed class Servis(Microsoft.Extensions.Configuration.IConfiguration configuration) : NotificationEventServices(configuration);

    [Fact]
    public async Task DrainsQueuedRequestsToTheEndpoint()
    {
        await using var stub = HttpStandIns.Notification("http://127.0.0.1:0");
        await stub.StartAsync();
        var adres = new Uri(stub.Urls.First());
        NotificationEventCache.WaitingMessages.Add(new NotificationEventCache.NotificationRequest { Alici = "1", Baslik = "A", Mesaj = "a" });
        NotificationEventCache.WaitingMessages.Add(new NotificationEventCache.NotificationRequest { Alici = "2", Baslik = "B", Mesaj = "b" });

        // Only the authority (host and port, with no scheme) is configured as NotificationUrl. One
        // EventGonder call must send every queued request and empty the queue.
        await new Servis(Yardimci.Ayarlar(("Telvenor.Data:NotificationUrl", adres.Authority))).EventGonder(CancellationToken.None);

        Assert.Empty(NotificationEventCache.WaitingMessages);
        var alinan = JsonNode.Parse(await new HttpClient().GetStringAsync(new Uri(adres, HttpStandIns.NotificationPath)))!.AsArray();
        Assert.Equal(new[] { "A", "B" }, alinan.Select(n => (string?)n!["Baslik"]));
    }
}
