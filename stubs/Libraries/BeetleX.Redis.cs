// Stand-in for the BeetleX.Redis package (not served here): RedisDB with the members that
// RedisCacheService calls, handing each command on to StackExchange.Redis.
using StackExchange.Redis;

namespace BeetleX.Redis;

public class RedisDB : IDisposable
{
    public RedisHost Host { get; } = new();

    private IDatabase Database => Host.Connection.GetDatabase();

    public async Task<string> Set(string key, object value, int? seconds = null)
    {
        await Database.StringSetAsync(key, value?.ToString(), seconds == null ? null : TimeSpan.FromSeconds(seconds.Value));
        return "OK";
    }

    public async Task<T> Get<T>(string key)
    {
        var value = await Database.StringGetAsync(key);
        return value.IsNull ? default : (T)Convert.ChangeType(value.ToString(), typeof(T));
    }

    /// <summary>
    /// The command is written to the connection before this returns, so a Dispose right after it
    /// still lets it finish.
    /// </summary>
    public Task<long> Del(params string[] keys) => Database.KeyDeleteAsync(keys.Select(k => (RedisKey)k).ToArray());

    public void Dispose()
    {
        Host.Close();
        GC.SuppressFinalize(this);
    }
}

public class RedisHost
{
    internal ConnectionMultiplexer Connection { get; private set; }

    public RedisHost AddWriteHost(string host, int port)
    {
        Connection = ConnectionMultiplexer.Connect($"{host}:{port}");
        return this;
    }

    internal void Close()
    {
        Connection?.Close(allowCommandsToComplete: true);
        Connection?.Dispose();
    }
}
