// Stand-in for the zipkin4net package and its ASP.NET Core middleware (not served here): the members
// that ServicesConfiguration and DistributedTracingService call. UseTracing opens a server span per
// request, TracingHandler a client span per outgoing call, and a started tracer posts each finished
// span as Zipkin v2 JSON.
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;
using zipkin4net.Tracers.Zipkin;

namespace zipkin4net
{
    public class Trace
    {
        private static readonly AsyncLocal<Trace> current = new();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public static Trace Current
        {
            get => current.Value;
            internal set => current.Value = value;
        }

        internal Span Span { get; }
        internal bool Sampled { get; }

        internal Trace(string traceId, string parentId, bool? sampled, string name, string kind, string serviceName)
        {
            Sampled = sampled ?? Random.Shared.NextDouble() < TraceManager.SamplingRate;
            Span = new Span
            {
                TraceId = string.IsNullOrEmpty(traceId) ? NewId() : traceId,
                Id = NewId(),
                ParentId = string.IsNullOrEmpty(parentId) ? null : parentId,
                Name = name,
                Kind = kind,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000,
                LocalEndpoint = new Endpoint { ServiceName = serviceName }
            };
        }

        internal Trace Child(string name, string kind, string serviceName) => new(Span.TraceId, Span.Id, Sampled, name, kind, serviceName);

        public void Record(KeyValuePair<string, string> tag)
        {
            Span.Tags[tag.Key] = tag.Value ?? "";
        }

        internal void Finish()
        {
            Span.Duration = Math.Max(1, stopwatch.Elapsed.Ticks / 10);
            if (Sampled) TraceManager.Report(Span);
        }

        private static string NewId() => Random.Shared.NextInt64().ToString("x16");
    }

    public static class Annotations
    {
        public static KeyValuePair<string, string> Tag(string key, string value) => new(key, value);
    }

    public static class TraceManager
    {
        private static ZipkinTracer tracer;
        private static TracingLogger logger;

        public static float SamplingRate { get; set; }

        public static void RegisterTracer(ZipkinTracer zipkinTracer) => tracer = zipkinTracer;

        public static bool Start(TracingLogger tracingLogger)
        {
            logger = tracingLogger;
            return true;
        }

        public static void Stop() => logger = null;

        internal static void Report(Span span)
        {
            if (logger != null && tracer != null) _ = tracer.Report(span, logger);
        }
    }

    public class TracingLogger
    {
        private readonly ILogger logger;

        public TracingLogger(ILoggerFactory loggerFactory, string loggerName)
        {
            logger = loggerFactory?.CreateLogger(loggerName);
        }

        internal void LogError(string message) => logger?.LogError(message);
    }
}

namespace zipkin4net.Tracers.Zipkin
{
    public class Endpoint
    {
        public string ServiceName { get; set; }
    }

    public class Span
    {
        public string TraceId { get; set; }
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public long Timestamp { get; set; }
        public long Duration { get; set; }
        public Endpoint LocalEndpoint { get; set; }
        public Dictionary<string, string> Tags { get; } = new();
    }

    public class JSONSpanSerializer
    {
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public byte[] Serialize(Span span) => JsonSerializer.SerializeToUtf8Bytes(new[] { span }, Json);
    }

    public class HttpZipkinSender
    {
        private static readonly HttpClient Client = new();
        private readonly string url;
        private readonly string contentType;

        /// <summary>
        /// url is the Zipkin server's base address; spans go to its /api/v2/spans.
        /// </summary>
        public HttpZipkinSender(string url, string contentType)
        {
            this.url = url.TrimEnd('/') + "/api/v2/spans";
            this.contentType = contentType;
        }

        public async Task Send(byte[] data)
        {
            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            (await Client.PostAsync(url, content)).EnsureSuccessStatusCode();
        }
    }

    public class ZipkinTracer
    {
        private readonly HttpZipkinSender sender;
        private readonly JSONSpanSerializer serializer;

        public ZipkinTracer(HttpZipkinSender sender, JSONSpanSerializer serializer)
        {
            this.sender = sender;
            this.serializer = serializer;
        }

        internal async Task Report(Span span, TracingLogger logger)
        {
            try
            {
                await sender.Send(serializer.Serialize(span));
            }
            catch (Exception ex)
            {
                logger.LogError("Span gönderilemedi: " + ex.Message);
            }
        }
    }
}

namespace zipkin4net.Middleware
{
    public static class TracingMiddleware
    {
        /// <summary>
        /// Opens a server span for each request, joined to the caller's trace by its B3 headers.
        /// </summary>
        public static IApplicationBuilder UseTracing(this IApplicationBuilder app, string serviceName)
        {
            return app.Use(async (context, next) =>
            {
                var headers = context.Request.Headers;
                bool? sampled = headers.ContainsKey("X-B3-Sampled") ? headers["X-B3-Sampled"] == "1" : null;
                var trace = new Trace(headers["X-B3-TraceId"], headers["X-B3-SpanId"], sampled, $"{context.Request.Method} {context.Request.Path}", "SERVER", serviceName);
                Trace.Current = trace;
                try
                {
                    await next();
                    trace.Record(Annotations.Tag("http.status_code", context.Response.StatusCode.ToString()));
                }
                finally
                {
                    trace.Finish();
                }
            });
        }
    }
}

namespace zipkin4net.Transport.Http
{
    public class TracingHandler : DelegatingHandler
    {
        private readonly string serviceName;

        private TracingHandler(string serviceName)
        {
            this.serviceName = serviceName;
        }

        public static TracingHandler WithoutInnerHandler(string serviceName) => new(serviceName);

        /// <summary>
        /// Opens a client span under the current trace and hands its ids on as B3 headers.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var parent = Trace.Current;
            if (parent == null) return await base.SendAsync(request, cancellationToken);
            var trace = parent.Child(request.Method.Method, "CLIENT", serviceName);
            request.Headers.Add("X-B3-TraceId", trace.Span.TraceId);
            request.Headers.Add("X-B3-SpanId", trace.Span.Id);
            request.Headers.Add("X-B3-ParentSpanId", trace.Span.ParentId);
            request.Headers.Add("X-B3-Sampled", trace.Sampled ? "1" : "0");
            trace.Record(Annotations.Tag("http.url", request.RequestUri?.ToString()));
            try
            {
                var response = await base.SendAsync(request, cancellationToken);
                trace.Record(Annotations.Tag("http.status_code", ((int)response.StatusCode).ToString()));
                return response;
            }
            finally
            {
                trace.Finish();
            }
        }
    }
}
