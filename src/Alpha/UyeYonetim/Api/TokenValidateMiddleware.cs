using Telvenor.Helper;
using Telvenor.Model.General;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Alpha.UyeYonetim.Api
{
    public class TokenValidateMiddleware
    {
        private readonly RequestDelegate _next;

        public TokenValidateMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, INoSqlService noSqlService)
        {
            context.Request.EnableBuffering();
            var except = "BandirmaMustahsilPano,SeansIzle,PanoIzle";
            var actions = except.Split(',');
            var currentAction = context.Request.Path.Value;
            // Exempt names must equal a whole path segment, ignoring case; a segment that only
            // contains the name still needs a token.
            if (actions.Any(action => currentAction.Split('/').Contains(action, StringComparer.OrdinalIgnoreCase)))
            {
                await _next(context);
            }
            else
            {
                var requestBody = await new System.IO.StreamReader(context.Request.Body).ReadToEndAsync();
                // Rewinding needs the buffering enabled above; without it later readers would get
                // an empty body.
                context.Request.Body.Position = 0;
                // Takes the last space-separated part, so both "Bearer x" and a bare "x" yield
                // "x".
                var token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();
                var tokenValue = await ParseTokenAsync(token, noSqlService);
                // Null covers a missing header, an unreadable token and no stored entry, so all
                // three get a 401.
                if (tokenValue == null)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsync("Unauthorized");
                }
                else
                {
                    await _next(context);
                }
            }
        }

        private async Task<ParsedTokenDto> ParseTokenAsync(string token, INoSqlService noSqlService)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            else
            {
                try
                {
                    var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                    var tokenValue = handler.ReadJwtToken(token.Split(' ').Last());
                    var parseAuthToken = tokenValue.Payload.TryGetValue("AuthToken", out var authToken);
                    var key = "Token:" + token;
                    // A token carrying an AuthToken claim is looked up by that claim, otherwise by
                    // the whole token string.
                    if (parseAuthToken) key = $"AuthToken:{authToken}";
                    var parsedToken = noSqlService.Get<ParsedTokenDto>(key, "authToken").Result;
                    return parsedToken;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
