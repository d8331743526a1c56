/*
 * Declares a MongoDB-backed key-value store. It offers typed and string get and set with optional
 * expiry seconds, key deletion, and direct collection access. Every call defaults to the
 * collection named "main".
 */
using MongoDB.Driver;

namespace Telvenor.Helper;

public interface INoSqlService
{
	IMongoCollection<T> GetMongoCollection<T>(string collectionStr = "main") where T : class;
	IMongoCollection<SetObjectDto<T>> GetMongoSetObjectCollection<T>(string collectionStr = "main") where T : class;
	Task<bool> Set<T>(string key, T value, int? exseconds, string collection="main") where T : class;
	Task<bool> SetString(string key, string value, int? exseconds, string collection="main");
	Task<T> Get<T>(string key,string collection="main") where T : class;
	Task<string> GetString(string key, string collection="main");
	Task<bool> KeyDelete(string key, string collection="main");
}
