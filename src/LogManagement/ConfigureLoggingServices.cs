/*
 * Sets up host and pipeline logging. ConfigureLoggingGraylog replaces every registered logging
 * provider with a single GELF provider. That provider sends to the host named by the GraylogHost
 * configuration value on port 12201 and tags entries with the machine name.
 * UseSerilogRequestLogging turns on Serilog's per-request completion event and enriches it with a
 * masked Authorization value and the raw request body. GetRawBodyAsync reads that body and rewinds
 * the stream afterwards, so later readers still get the whole body.
 */
using Gelf.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Telvenor.Helper.LogManagement
{
    public static class ConfigureLoggingServices
    {

        public static IHostBuilder ConfigureLoggingGraylog(this IHostBuilder builder)
        {
            builder.ConfigureLogging((context, logging) =>
            {
                logging.ClearProviders().AddGelf(options =>
                {
                    options.LogSource = Environment.MachineName;

                    // The check runs inside the options delegate, so a missing or empty
                    // GraylogHost throws when the GELF options are built rather than at this call.
                    if (string.IsNullOrEmpty(context.Configuration["GraylogHost"]))
                        throw new Exception("AppSetting.json üzerinde GraylogHost parameteresi eklemelidir. 'GraylogHost':'192.168.1.37' gibi artık serilog parametrelerine gerek yoktur");

                    options.Host = context.Configuration["GraylogHost"];
                    options.Port = 12201;
                });
            });

            return builder;
        }
        
        public static IApplicationBuilder UseSerilogRequestLogging(this IApplicationBuilder app)
        {
            return app.UseSerilogRequestLogging(options =>
            {
                options.EnrichDiagnosticContext = PushSeriLogProperties;
            });
        }
        
        private static void PushSeriLogProperties(IDiagnosticContext diagnosticContext, HttpContext httpContext)
        {
            // The property masks the credential.
            diagnosticContext.Set("Authorization", "***", false);
            // The enrich callback is synchronous, so the async body read is blocked on here.
            diagnosticContext.Set("Body", httpContext.Request.GetRawBodyAsync().GetAwaiter().GetResult(), false);
        }

        public static async Task<string> GetRawBodyAsync(this HttpRequest request,
            System.Text.Encoding encoding = null)
        {
            // Buffering swaps in a seekable stream, which the two Position resets below need.
            if (!request.Body.CanSeek)
            {
                request.EnableBuffering();
            }

            // Rewinds first, so a body already read by earlier code is still returned in full.
            request.Body.Position = 0;

            var reader = new StreamReader(request.Body, encoding ?? System.Text.Encoding.UTF8);

            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            // Rewinds again so downstream readers such as model binding start at the first byte.
            request.Body.Position = 0;

            return body;
        }
    }
}
