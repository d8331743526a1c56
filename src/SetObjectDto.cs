/*
 * Shapes each key-value document that NoSqlService stores in MongoDB: an ObjectId primary key, the
 * lookup key, the value as text and an optional expiry.
 */
using System.Runtime.Serialization;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Telvenor.Helper;

public class SetObjectDto<T> where T : class
{

    [BsonId]
    [DataMember]
    public ObjectId _id { get; set; }

    [DataMember]
    [BsonElement("TelvenorKey")]
    public string TelvenorKey { get; set; }

    [DataMember]
    [BsonElement("TelvenorValue")]
    public string TelvenorValue { get; set; }

    /// <summary>
    /// Null means the entry never expires; otherwise it holds a UTC instant that is compared with
    /// the current time on every read.
    /// </summary>
    [DataMember]
    [BsonElement("ExDate")]
    public DateTime? ExDate { get; set; }

}
