/*
 * Declares one asynchronous call that takes a URL, authorization, a model string, a rollback URL
 * and a rollback model string, and returns a typed tracing result.
 */
using System.Threading.Tasks;

namespace Telvenor.Helper.DistributedTracing;

public interface IDistributedTracingService
{
    Task<DistributedTracingModel<T>> CreateTracing<T>(string url, string authorization, string modelStr, string rollBackUrl, string rollBackmodelStr) where T : class;
}
