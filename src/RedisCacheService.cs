using BeetleX.Redis;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using System.Threading.Tasks;

namespace Telvenor.Helper
{
    /// <summary>
    ///     <para>Redis cache operasyonlarını işleyen servis implementasyonu</para>
    ///     <para>IRedisCacheService arayüzünü uygular ve Redis cache işlemleri sağlar</para>
    /// </summary>
    public class RedisCacheService : IRedisCacheService
    {
        private readonly IConfiguration? _configuration;
        public RedisCacheService(IConfiguration configuration)
        {
            if (configuration != null)
                this._configuration = configuration;
        }

        /// <summary>
        /// <para>Redis'e value ataması yapıyoruz , örnek ; _redisClient.Set<LogModel>("LogString", LogModel, 10)</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">Cache anahtarı</param>
        /// <param name="value">Cache'lenecek değer</param>
        /// <param name="exseconds">Expire süresi (saniye)</param>
        /// <returns>Task olarak basarili ya da basarisiz</returns>
        public async Task<bool> Set<T>(string key, T value, int? exseconds) where T : class
        {
            // Each call opens its own client and disposes it afterwards, also when the call fails; no
            // connection is shared between calls.
            using RedisDB _redisClient = new RedisDB();
            // Host and port are read on every call; a missing or non-numeric port makes int.Parse
            // throw before anything is written.
            _redisClient.Host.AddWriteHost(_configuration["RedisConfig:Host"], int.Parse(_configuration["RedisConfig:Port"]));
            // The value is stored as JSON text, so it must be read back with Get<T> using a type
            // it deserializes into.
            await _redisClient.Set(key, JsonSerializer.Serialize(value), exseconds);
            // Returns true whenever no exception occurs; the result of the write is not checked.
            return true;
        }

        /// <summary>
        /// <para>Redis'e string value ataması yapıyoruz , örnek ; _redisClient.SetString("LogString", "deger", 10)</para>
        /// </summary>
        /// <param name="key">Cache anahtarı</param>
        /// <param name="value">Cache'lenecek değer</param>
        /// <param name="exseconds">Expire süresi (saniye)</param>
        /// <returns>Task olarak basarili ya da basarisiz</returns>
        public async Task<bool> SetString(string key, string value,int? exseconds)
        {
            using RedisDB _redisClient = new RedisDB();
            _redisClient.Host.AddWriteHost(_configuration["RedisConfig:Host"], int.Parse(_configuration["RedisConfig:Port"]));
            // Stores the string as given, with no JSON wrapping, so GetString reads it back
            // unchanged.
            await _redisClient.Set(key, value, exseconds);
            return true;
        }

        /// <summary>
        ///     <para>Cache'den belirtilen anahtara karşılık gelen değeri getirir</para>
        ///     <para>Redis'ten key'e göre data geri döner, örn : _redisClient.Get<LogModel>("LogString")</para>
        /// </summary>
        /// <typeparam name="T">Cache'lenmiş objenin tipi</typeparam>
        /// <param name="key">Cache anahtarı</param>
        /// <returns>Cache'deki değer veya null</returns>
        public async Task<T?> Get<T>(string key) where T : class
        {
            using RedisDB _redisClient = new RedisDB();
            _redisClient.Host.AddWriteHost(_configuration["RedisConfig:Host"], int.Parse(_configuration["RedisConfig:Port"]));
            var res = await _redisClient.Get<string>(key);
            // A missing key gives null; otherwise the stored text is parsed as JSON of type T.
            if (res != null)
                return JsonSerializer.Deserialize<T>(res.ToString());
            else
                return null;
        }

        /// <summary>
        /// <para>Redisten key bilgisini string olarak getiriyoruz, Örnek; _redisClient.GetString("LogString")</para>
        /// </summary>
        /// <param name="key">Cache anahtarı</param>
        /// <returns>Redis key bilgisi</returns>
        public async Task<string?> GetString(string key)
        {
            using RedisDB _redisClient = new RedisDB();
            _redisClient.Host.AddWriteHost(_configuration["RedisConfig:Host"], int.Parse(_configuration["RedisConfig:Port"]));
            var result = await _redisClient.Get<string>(key);
            return result;
        }

        /// <summary>
        ///     <para>Redis'ten belirtilen anahtardaki objeyi siler</para>
        /// </summary>
        /// <param name="key">Silinecek cache anahtarı</param>
        /// <returns>İşlem başarılı mı</returns>
        public bool KeyDelete(string key)
        {
            using RedisDB _redisClient = new RedisDB();
            _redisClient.Host.AddWriteHost(_configuration["RedisConfig:Host"], int.Parse(_configuration["RedisConfig:Port"]));
            // The delete is waited for before the client is disposed; true is returned whether or
            // not the key existed.
            _redisClient.Del(key).GetAwaiter().GetResult();
            return true;
        }
    }
}
