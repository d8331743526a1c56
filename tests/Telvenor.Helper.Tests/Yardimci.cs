using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace Telvenor.Helper.Tests;

/// <summary>
/// Tests that touch process-wide state (the notification queue, Serilog's static logger, the
/// example's hosted services) run one at a time.
/// </summary>
[CollectionDefinition(nameof(Sirali), DisableParallelization = true)]
public class Sirali;

public static class Yardimci
{
    public const string JwtKey = "ornek-servis-icin-en-az-otuz-iki-baytlik-imza-anahtari";

    public static string Jwt(string key, params (string Ad, string Deger)[] claims) =>
        new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: claims.Select(c => new Claim(c.Ad, c.Deger)),
            expires: DateTime.UtcNow.AddHours(1),
            signingCredentials: new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256)));

    public static IConfiguration Ayarlar(params (string Anahtar, string Deger)[] ayarlar) =>
        new ConfigurationBuilder().AddInMemoryCollection(ayarlar.Select(a => new KeyValuePair<string, string?>(a.Anahtar, a.Deger))).Build();

    public static NoSqlService NoSql(int port) =>
        new(Ayarlar(("Telvenor.Data:MongoUrl", "127.0.0.1"), ("Telvenor.Data:MongoPort", port.ToString())));

    /// <summary>
    /// Waits up to five seconds for what a background job writes.
    /// </summary>
    public static async Task Bekle(Func<Task<bool>> kosul)
    {
        for (var i = 0; i < 50 && !await kosul(); i++) await Task.Delay(100);
        Assert.True(await kosul());
    }
}
