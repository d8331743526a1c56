using Microsoft.Extensions.Configuration;
using Stubs.Hosts;
using Telvenor.Model.General;

namespace Telvenor.Helper.Tests;

public class NoSqlServiceTests : IDisposable
{
    private readonly MongoStandIn mongo = new MongoStandIn("127.0.0.1", 0).Start();
    private readonly NoSqlService service;

    public NoSqlServiceTests()
    {
        service = new NoSqlService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Telvenor.Data:MongoUrl"] = "127.0.0.1",
            ["Telvenor.Data:MongoPort"] = mongo.Port.ToString()
        }).Build());
    }

    public void Dispose() => mongo.Dispose();

    [Fact]
    public async Task SetGetOverwriteAndDelete()
    {
        await service.Set("t", new TokenInfo { UserId = 7 }, null);
        Assert.Equal(7, (await service.Get<TokenInfo>("t"))!.UserId);

        await service.SetString("s", "bir", 60);
        await service.SetString("s", "iki", 60);
        Assert.Equal("iki", await service.GetString("s"));

        await service.KeyDelete("s");
        Assert.Null(await service.GetString("s"));
    }

    [Fact]
    public async Task ExpiredKeyReadsAsNullAndCollectionsStayApart()
    {
        await service.SetString("k", "eski", -1);
        Assert.Null(await service.GetString("k"));

        await service.SetString("k", "ana", null);
        await service.SetString("k", "token", null, "authToken");
        Assert.Equal("ana", await service.GetString("k"));
        Assert.Equal("token", await service.GetString("k", "authToken"));
    }
}
