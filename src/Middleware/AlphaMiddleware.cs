/*
 * Middleware that turns exceptions thrown further down the pipeline into JSON error responses. A
 * TelvenorBaseException carries its own HttpTelvenorHata payload, and that payload's status code
 * is sent as is. Any other exception is logged as an error and answered with 500, a new ErrorGuid
 * and the exception's message.
 */
using Telvenor.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using System.Net;

namespace Telvenor.Helper.Middleware
{
    public class AlphaMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger<AlphaMiddleware> Logger;
        public AlphaBuilderOptions Options { get; }

        public AlphaMiddleware(RequestDelegate next, ILogger<AlphaMiddleware> logger, AlphaBuilderOptions options = null)
        {
            Logger = logger;
            Options = options;
            _next = next;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            try
            {
                // Each catch clause passes Ex with its own static type, which picks the matching
                // HandleExceptionAsync overload.
                await _next(httpContext);
            }
            catch (TelvenorBaseException Ex)
            {
                await HandleExceptionAsync(httpContext, Ex);
            }
            catch (Exception Ex)
            {
                await HandleExceptionAsync(httpContext, Ex);
            }
        }

        private async Task HandleExceptionAsync(HttpContext httpContext, Exception exception)
        {
            Logger.LogError(exception, "{Message}", exception.Message);

            // A fresh Guid is made per failure, so two identical errors still get different
            // ErrorGuid values.
            var result = System.Text.Json.JsonSerializer.Serialize(new HttpTelvenorHata
            {
                ErrorGuid = Guid.NewGuid(),
                Message = exception.Message
            });
            httpContext.Response.ContentType = "application/json";
            // Setting the status throws if the response has already started, for example after a
            // partial write downstream.
            httpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            await httpContext.Response.WriteAsync(result);
        }

        private async Task HandleExceptionAsync(HttpContext httpContext, TelvenorBaseException exception)
        {
            // Status 500 and above is logged as an error; lower codes such as 400 or 404 are
            // logged as warnings.
            if (exception.HttpTelvenorHata.StatusCode >= System.Net.HttpStatusCode.InternalServerError)
            {
                Logger.LogError(exception, "{Message}", exception.Message);
            }
            else
            {
                Logger.LogWarning(exception, "{Message}", exception.Message);
            }

            var result = System.Text.Json.JsonSerializer.Serialize(exception.HttpTelvenorHata);
            httpContext.Response.ContentType = "application/json";
            httpContext.Response.StatusCode = (int)exception.HttpTelvenorHata.StatusCode;
            await httpContext.Response.WriteAsync(result);
            // Disposed only after its payload has been serialized and written.
            exception.Dispose();
        }
    }
}
