/*
 * Holds the outcome of a traced call: the deserialized response body, the HTTP status, and a list
 * of rollback entries that each hold a URL, a model and a result string.
 */
using System.Net;

namespace Telvenor.Helper.DistributedTracing;

public class DistributedTracingModel<T> where T : class
{
    public T? Result { get; set; }
    public HttpStatusCode StatusCode { get; set; }
    public List<DistributedTracingRollBackModel>? RollBackResult { get; set; }
}

public class DistributedTracingRollBackModel
{
    public string? Url { get; set; }
    public string? Model { get; set; }
    public string? Result { get; set; }
}
