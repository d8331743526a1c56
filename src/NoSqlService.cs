/*
 * Uses a MongoDB database named telvenor as a key-value store with optional expiry. Each entry is
 * a SetObjectDto document holding a key, a value as text (JSON for Set, raw for SetString) and an
 * optional UTC expiry. Set and SetString look the key up first and delete what they find before
 * inserting. Get and GetString treat an expired entry as missing and delete it while reading.
 * Every operation defaults to the collection named main.
 */
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
using Telvenor.Exceptions;
using Telvenor.Model.General;
using System.Text.Json;

namespace Telvenor.Helper;

public class NoSqlService : INoSqlService
{
    /// <summary>
    /// Built once per service instance in the constructor and shared by every collection lookup.
    /// </summary>
    private readonly MongoClient _mongoClient;
    public NoSqlService(IConfiguration configuration)
    {
        // Any exception while building the client, such as a malformed connection string, is
        // rethrown as the MongoBaglantiSaglanamadi error code.
        try
        {
            var MongoUrl = configuration["Telvenor.Data:MongoUrl"] ?? "telvenor-mongo";
            var MongoPort = configuration["Telvenor.Data:MongoPort"] ?? "27017";
            _mongoClient = new MongoClient($"mongodb://{MongoUrl}:{MongoPort}");
        }
        catch (Exception)
        {
            throw new TelvenorException<HelperHataKods>(HelperHataKods.MongoBaglantiSaglanamadi);
        }
    }

    /// <summary>
    /// T only shapes the C# view of the documents. That is why Set&lt;T&gt;, SetString and
    /// KeyDelete can all reach the same stored documents while using different type arguments.
    /// </summary>
    public IMongoCollection<SetObjectDto<T>> GetMongoSetObjectCollection<T>(string collectionStr = "main")
       where T : class
    {
        try
        {
            IMongoDatabase _database = _mongoClient.GetDatabase("telvenor");
            IMongoCollection<SetObjectDto<T>> _collection = _database.GetCollection<SetObjectDto<T>>(collectionStr);
            return _collection;
        }
        catch (Exception)
        {
            throw new TelvenorException<HelperHataKods>(HelperHataKods.MongoBaglantiSaglanamadi);
        }
    }

    /// <summary>
    /// Same lookup for collections whose documents map straight to T rather than to the key-value
    /// wrapper.
    /// </summary>
    public IMongoCollection<T> GetMongoCollection<T>(string collectionStr = "main")
    where T : class
    {
        try
        {
            IMongoDatabase _database = _mongoClient.GetDatabase("telvenor");
            IMongoCollection<T> _collection = _database.GetCollection<T>(collectionStr);
            return _collection;
        }
        catch (Exception)
        {
            throw new TelvenorException<HelperHataKods>(HelperHataKods.MongoBaglantiSaglanamadi);
        }
    }

    public async Task<bool> Set<T>(string key, T value, int? exseconds, string collection = "main") where T : class
    {
        // exseconds becomes an absolute UTC instant; for example, 60 at local 10:00:00 is stored
        // as 10:01:00 local expressed in UTC. Null means the entry never expires.
        var model = new SetObjectDto<T>()
        {
            TelvenorKey = key,
            TelvenorValue = JsonSerializer.Serialize(value),
            ExDate = exseconds == null ? null : (DateTime.Now.AddSeconds(exseconds.Value).ToUniversalTime()) as DateTime?
        };

        // Get already deletes an expired entry and returns a live one's value, which is then
        // deleted here. The read, the delete and the insert are separate calls, not one atomic
        // step.
        var item = await Get<T>(key, collection);
        if (item != null) await KeyDelete(key, collection);
        await GetMongoSetObjectCollection<T>(collection).InsertOneAsync(model);

        return true;
    }

    /// <summary>
    /// Same flow as Set, but the string is stored verbatim without JSON encoding, so it pairs with
    /// GetString.
    /// </summary>
    public async Task<bool> SetString(string key, string value, int? exseconds, string collection = "main")
    {
        var model = new SetObjectDto<string>()
        {
            TelvenorKey = key,
            TelvenorValue = value,
            ExDate = exseconds == null ? null : (DateTime.Now.AddSeconds(exseconds.Value).ToUniversalTime()) as DateTime?
        };
        var item = await GetString(key, collection);
        if (item != null) await KeyDelete(key, collection);
        await GetMongoSetObjectCollection<string>(collection).InsertOneAsync(model);

        return true;
    }

    /// <summary>
    /// Takes the first document with the key and compares its expiry in UTC against the current
    /// time. An expired entry is deleted and reported as null, exactly like a missing one.
    /// </summary>
    public async Task<T?> Get<T>(string key, string collection = "main") where T : class
    {
        IMongoCollection<SetObjectDto<T>> _collection = GetMongoSetObjectCollection<T>(collection);
        var result = await _collection.Find(x => x.TelvenorKey == key).FirstOrDefaultAsync();
        if (result == null) return null;

        if (result.ExDate != null && result.ExDate.Value.ToUniversalTime() < DateTime.Now.ToUniversalTime())
        {
            await KeyDelete(key, collection);
            return null;
        }
        else
        {
            // Text stored by SetString that is not valid JSON for T makes JsonSerializer throw
            // here.
            return JsonSerializer.Deserialize<T>(result.TelvenorValue);
        }
    }

    /// <summary>
    /// String counterpart of Get: it applies the same expiry handling but returns the stored text
    /// without deserializing it.
    /// </summary>
    public async Task<string?> GetString(string key, string collection = "main")
    {
        IMongoCollection<SetObjectDto<string>> _collection = GetMongoSetObjectCollection<string>(collection);
        var result = await _collection.Find(x => x.TelvenorKey == key).FirstOrDefaultAsync();
        if (result == null) return null;

        if (result.ExDate != null && result.ExDate.Value.ToUniversalTime() < DateTime.Now.ToUniversalTime())
        {
            await KeyDelete(key, collection);
            return null;
        }
        else
        {
            return result.TelvenorValue;
        }
    }

    /// <summary>
    /// Filters only on TelvenorKey, so the nested type argument has no effect. DeleteOneAsync
    /// removes a single matching document, and true is returned whether or not anything matched.
    /// </summary>
    public async Task<bool> KeyDelete(string key, string collection = "main")
    {
        IMongoCollection<SetObjectDto<SetObjectDto<string>>> _collection = GetMongoSetObjectCollection<SetObjectDto<string>>(collection);
        await _collection.DeleteOneAsync(x => x.TelvenorKey == key);
        return true;
    }

}
