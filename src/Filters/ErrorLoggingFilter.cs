/*
 * Writes unhandled MVC action exceptions to a SQL Server table. It reads the request body that an
 * earlier step stored in HttpContext.Items, takes the token from the Authorization header, and
 * resolves user and organization ids. Those ids come from a cached entry in the NoSql store, or
 * else from the JWT claims. These values, with the route, IPs and exception message, go into one
 * parameterized INSERT. Token and insert failures are only logged, and the filter never sets the
 * exception as handled, so the pipeline still receives the original error.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System;
using Microsoft.Extensions.Primitives;
using Telvenor.Model.General;
using System.Threading.Tasks;

namespace Telvenor.Helper.Filters
{
    public class ErrorLoggingFilter : IAsyncExceptionFilter
    {
        private readonly ILogger<ErrorLoggingFilter> _logger;
        private readonly IConfiguration _configuration;
        private readonly INoSqlService _noSqlService;

        public ErrorLoggingFilter(ILogger<ErrorLoggingFilter> logger, IConfiguration configuration,INoSqlService noSqlService)
        {
            _logger = logger;
            _configuration = configuration;
            _noSqlService = noSqlService;
        }

        public async Task OnExceptionAsync(ExceptionContext context)
        {
            var httpContext = context.HttpContext;
            var request = httpContext.Request;

            // Buffering lets the body stream be read again, but the logged body comes from Items,
            // not from this stream.
            request.EnableBuffering();

            var body = "";

            try
            {
                // The body stays null when no earlier step stored it; the insert then writes
                // DBNull.
                body = httpContext.Items["RequestBody"]?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Body çözümleme hatası: {ex.Message}");
            }

            var method = request.Method;
            var path = request.Path;
            // Keeps the last space-separated piece, so "Bearer abc" gives "abc" and a bare "abc"
            // is kept. A missing header gives null.
            var token = request.Headers["Authorization"].FirstOrDefault()?.Split(" ").LastOrDefault();
            var userIp = httpContext.Connection.RemoteIpAddress?.ToString();
            var localIp = httpContext.Connection.LocalIpAddress?.ToString();
            var errorMessage = context.Exception.Message;

            var controller = context.RouteData.Values["controller"]?.ToString() ?? "";
            var action = context.RouteData.Values["action"]?.ToString() ?? "";

            // This is null when there is no token or it cannot be read, which leaves every id
            // column NULL.
            ParsedTokenDto? parsedToken = await ParseTokenAsync(token, _noSqlService);

            // A failed insert is logged, and the action's own exception goes on to the pipeline.
            try
            {
                await InsertLogToDatabase(
                    method,
                    path,
                    body,
                    token,
                    userIp,
                    parsedToken?.UserId,
                    parsedToken?.IsletmeId,
                    parsedToken?.FirmaId,
                    parsedToken?.SubeId,
                    controller,
                    action,
                    localIp,
                    errorMessage
                );
            }
            catch (Exception ex)
            {
                _logger.LogError("Log kayıt hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the claims for a token. It prefers a cached ParsedTokenDto from the "main" store
        /// and falls back to reading the JWT payload. Any read or parse error is logged and gives
        /// null.
        /// </summary>
        private async Task<ParsedTokenDto?> ParseTokenAsync(string? token, INoSqlService noSqlService)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                var handler = new JwtSecurityTokenHandler();
                // The scheme is already stripped, so this second split normally leaves the token
                // unchanged. ReadJwtToken only decodes the token and checks neither signature nor
                // expiry.
                var tokenValue = handler.ReadJwtToken(token.Split(' ').Last());
            
                var parseAuthToken = tokenValue.Payload.TryGetValue("AuthToken", out var authToken);
                // With an AuthToken claim the cache key is "AuthToken:{claim}", so claim 42 gives
                // "AuthToken:42". Otherwise the key is "Token:" before the token.
                var key = "Token:" + token;
                if(parseAuthToken)
                    key = $"AuthToken:{authToken}";
                
                // .Result blocks on the store call inside this async method. An exception from the
                // call surfaces here and is handled by the catch below.
                var parsedToken = noSqlService.Get<ParsedTokenDto>(key, "main").Result;

                // On a cache miss the DTO is built from claims alone and is not written back, so
                // every miss decodes the token again.
                if (parsedToken is null)
                {
                    parsedToken = new ParsedTokenDto();
                    
                    if (tokenValue.Payload.TryGetValue("UserId", out var userId))
                        parsedToken.UserId = long.Parse(userId.ToString());

                    if (tokenValue.Payload.TryGetValue("IsletmeId", out var isletmeId))
                        parsedToken.IsletmeId = long.Parse(isletmeId.ToString());

                    if (tokenValue.Payload.TryGetValue("FirmaId", out var firmaId))
                        parsedToken.FirmaId = long.Parse(firmaId.ToString());

                    if (tokenValue.Payload.TryGetValue("SubeId", out var subeId))
                        parsedToken.SubeId = long.Parse(subeId.ToString());

                    if (tokenValue.Payload.TryGetValue("Yil", out var yil))
                        parsedToken.Yil = int.Parse(yil.ToString());

                    if (tokenValue.Payload.TryGetValue("Source", out var Source))
                        parsedToken.Source = Source.ToString();

                    if (tokenValue.Payload.TryGetValue("KullaniciTipId", out var kullaniciTipIdStr))
                        parsedToken.KullaniciTipId = kullaniciTipIdStr.ToString();


                    if (tokenValue.Payload.TryGetValue("IsAdmin", out var isAdminStr))

                        parsedToken.IsAdmin = isAdminStr.ToString();

                    if (tokenValue.Payload.TryGetValue("IsSuperAdmin", out var isSuperAdminStr))
                        parsedToken.IsSuperAdmin = isSuperAdminStr.ToString();

                    // The creation date is set only when the claim parses as a DateTime. A bad
                    // value is skipped, unlike the numeric claims, which throw.
                    if (tokenValue.Payload.TryGetValue("OlusturmaTarih", out var OlusturmaTarih) && DateTime.TryParse(OlusturmaTarih.ToString(), out var ot))
                    {
                        parsedToken.OlusturmaTarih = ot;
                    }
                }
                return parsedToken;
            }
            catch (Exception ex)
            {
                _logger.LogError("Token çözümleme hatası: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Opens a new connection for each call and binds every value as a parameter. Nullable ids
        /// and the body become DBNull, while a missing token or IP is stored as an empty string.
        /// </summary>
        private async Task InsertLogToDatabase(
            string method, string path, string body, string token,
            string userIp, long? userId, long? isletmeId,
            long? firmaId, long? subeId, string controller,
            string action, string localIp, string error)
        {
            var connectionString = _configuration.GetConnectionString("MSSQLConnection");


            var query = @"
INSERT INTO TblApiRequestLogs (RequestDate, RequestMethod, RequestPath, RequestBody, Token, UserIP, UserId, IsletmeId, FirmaId, SubeId, Controller, Action, LocalIp, Error)
VALUES (@RequestDate, @RequestMethod, @RequestPath, @RequestBody, @Token, @UserIP, @UserId, @IsletmeId, @FirmaId, @SubeId, @Controller, @Action, @LocalIp, @Error)";

            using var connection = new SqlConnection(connectionString);
            using var command = new SqlCommand(query, connection);

            // DateTime.Now records the server's local time, not UTC.
            command.Parameters.AddWithValue("@RequestDate", DateTime.Now);
            command.Parameters.AddWithValue("@RequestMethod", method);
            command.Parameters.AddWithValue("@RequestPath", path);
            command.Parameters.AddWithValue("@RequestBody", (object?)body ?? DBNull.Value);
            command.Parameters.AddWithValue("@Token", token ?? string.Empty);
            command.Parameters.AddWithValue("@UserIP", userIp ?? string.Empty);
            command.Parameters.AddWithValue("@UserId", userId.HasValue ? userId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@IsletmeId", isletmeId.HasValue ? isletmeId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@FirmaId", firmaId.HasValue ? firmaId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@SubeId", subeId.HasValue ? subeId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Controller", controller);
            command.Parameters.AddWithValue("@Action", action);
            command.Parameters.AddWithValue("@LocalIp", localIp ?? string.Empty);
            command.Parameters.AddWithValue("@Error", error);

            // The connection opens only after all parameters are set. The using declarations
            // dispose the command and the connection when the method returns.
            await connection.OpenAsync();
            await command.ExecuteNonQueryAsync();
        }
    }
}
