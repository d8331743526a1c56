/*
 * Reads the body of POST and PUT requests before the rest of the pipeline runs. If the response
 * then has a status of 400 or above, it writes that body and the claims of the request's JWT to
 * the Serilog error log. Each of these two log entries is switched on by its own configuration
 * flag. The extension class adds the middleware to an application pipeline, where it must sit
 * ahead of the handlers whose failures it should log.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;

namespace Telvenor.Helper.Middleware
{
    public class TelvenorRequestBodyLogMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration configuration;
        public TelvenorRequestBodyLogMiddleware(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            this.configuration = configuration;
        }

        public async Task Invoke(HttpContext context)
        {
            string bodyAsText = "";

            if (context.Request.Method == "POST" || context.Request.Method == "PUT")
            {
                // Buffering makes the body stream seekable, so it can be read here and then read
                // again further down the pipeline.
                context.Request.EnableBuffering();
                bodyAsText = await new StreamReader(context.Request.Body).ReadToEndAsync();
                // Rewinding to the start lets later handlers read the full body; without it they
                // would find the stream already at its end.
                context.Request.Body.Position = 0;
            }

            // The status code is known only after the rest of the pipeline has run, which is why
            // the body has to be captured first.
            await _next(context);

            // The flag counts only when its value parses as a boolean true, in any letter case; a
            // missing or malformed value keeps the body out of the log.
            if (context.Response.StatusCode >= 400 && !string.IsNullOrEmpty(bodyAsText) && bool.TryParse(configuration["TelvenorLogging:AddRequestBody"], out var addRequestBody) && addRequestBody)
            {
                Serilog.Log.Error("Request Body: {@RequestBody}", bodyAsText);
            }

            if (context.Response.StatusCode >= 400 && !string.IsNullOrEmpty(context.Request?.Headers.Authorization) && bool.TryParse(configuration["TelvenorLogging:AddAuthorizationDetail"], out var addAuthorizationDetail) && addAuthorizationDetail)
            {
                // This takes the text after the last space; a value that is no JWT is not logged.
                var token = context.Request.Headers.Authorization.ToString().Split(" ").Last();
                JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
                if (handler.CanReadToken(token))
                {
                    JwtSecurityToken jwtSecurityToken = handler.ReadJwtToken(token);
                    // The claims are serialized to a JSON string first, so the log entry holds
                    // plain text and not a destructured object.
                    Serilog.Log.Error("Authorization Detail: {@AuthorizationDetail}", JsonConvert.SerializeObject(jwtSecurityToken.Claims));
                }
            }
        }
    }

    public static class TelvenorRequestBodyLogMiddlewareExtensions
    {
        public static IApplicationBuilder UseTelvenorRequestBodyLogMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<TelvenorRequestBodyLogMiddleware>();
        }
    }
}
