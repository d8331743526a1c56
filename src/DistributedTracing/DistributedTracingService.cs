/*
 * Posts a JSON payload through the "Tracer" named HTTP client and records the URL, model, rollback
 * target and response status as tags on the current zipkin trace. A successful body is
 * deserialized into T and returned with its status. On failure, when a rollback URL is given, the
 * method calls itself once with the rollback model. It then throws the response body as an
 * exception.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text;
using Microsoft.AspNetCore.Http;
using zipkin4net;

namespace Telvenor.Helper.DistributedTracing;

public class DistributedTracingService : IDistributedTracingService
{
    private readonly IHttpClientFactory _httpClientFactory;

    public DistributedTracingService(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    public async Task<DistributedTracingModel<T>> CreateTracing<T>(string url, string authorization, string modelStr, string? rollBackUrl, string? rollBackmodelStr) where T : class
    {
        var result = new DistributedTracingModel<T>();
        using var httpClient = _httpClientFactory.CreateClient("Tracer");

        httpClient.DefaultRequestHeaders.Add("Authorization", authorization);

        Trace.Current.Record(Annotations.Tag("Url", url));
        // The header value is masked so the credential is not written into the trace.
        Trace.Current.Record(Annotations.Tag("Authorization", "***"));
        Trace.Current.Record(Annotations.Tag("Model", modelStr));
        Trace.Current.Record(Annotations.Tag("RollBackUrl", rollBackUrl));
        Trace.Current.Record(Annotations.Tag("RollBackModel", rollBackmodelStr));
        var response = await httpClient.PostAsync(url, new StringContent(modelStr, Encoding.UTF8, "application/json"));
        result.StatusCode = response.StatusCode;
        Trace.Current.Record(Annotations.Tag("StatusCode", response.StatusCode.ToString()));
        var contentStr = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            if (!string.IsNullOrEmpty(rollBackUrl))
            {
                // Null rollback arguments stop the recursion after one level. If the rollback call
                // fails, its exception propagates, and the original failure's body is not thrown.
                await CreateTracing<T>(rollBackUrl, authorization, rollBackmodelStr, null, null);
            }
            throw new Exception(contentStr);
        }

        result.Result = JsonSerializer.Deserialize<T>(contentStr);

        return result;
    }
}
