/*
 * Logs API requests whose bearer token can be resolved to a row in TblApiRequestLogs. Invoke first
 * buffers and reads the body, keeping it in HttpContext.Items under "RequestBody" for later code.
 * It then collects the token, client and local IPs and the controller and action route values.
 * ParseTokenAsync turns the token into a ParsedTokenDto, from the INoSqlService cache or from the
 * JWT's claims, and InsertLogToDatabase writes the row. Failures in the body read, token parse or
 * insert are only logged, and the request is then passed on to _next. INoSqlService is an Invoke
 * parameter, so ASP.NET Core resolves it from the request's services on each call.
 */
using Telvenor.Model.General;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;

namespace Telvenor.Helper.Middleware
{
    public class RequestLoggingMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILogger _logger;
        private readonly IConfiguration _configuration;

        public RequestLoggingMiddleware(RequestDelegate next, ILogger<RequestLoggingMiddleware> logger, IConfiguration configuration)
        {
            _next = next;
            _logger = logger;
            _configuration = configuration;
        }

        public async Task Invoke(HttpContext context, INoSqlService noSqlService)
        {
            // Request body'yi al
            context.Request.EnableBuffering();
            // Stays empty if the read fails, so the log row then stores an empty body.
            var requestBody = "";

            try
            {
                // leaveOpen keeps the request stream usable after the reader is disposed, and the
                // rewind below lets the action read the body again.
                using var reader = new StreamReader(context.Request.Body, leaveOpen: true);
                requestBody = await reader.ReadToEndAsync();
                context.Request.Body.Position = 0;

                // Body'yi context'e ekle
                context.Items["RequestBody"] = requestBody;
            }
            catch (Exception ex)
            {
                _logger.LogError("Body çözümleme hatası: " + ex.Message);
            }

            // Token değerini al
            string? token = context.Request.Headers["Authorization"].FirstOrDefault()?.Split(" ").Last();

            // Client IP'yi al
            string? userIp = context.Connection.RemoteIpAddress?.ToString();

            // Local IP'yi al
            string? localIp = context.Connection.LocalIpAddress?.ToString();

            // Controller ve Action bilgilerini al
            var controller = context.Request.RouteValues["controller"]?.ToString();
            // Both values are null when routing has set no controller or action; the insert then
            // stores empty strings.
            var action = context.Request.RouteValues["action"]?.ToString();

            // Token'ı çözümle
            var parsedToken = await ParseTokenAsync(token, noSqlService);

            // No row is written when there is no token or it cannot be resolved, so anonymous
            // requests are not logged.
            if (parsedToken != null)
            {
                // Veritabanına log kaydını ekle; kayıt hatası isteği durdurmaz
                try
                {
                    await InsertLogToDatabase(
                        context.Request.Method,
                        context.Request.Path,
                        requestBody,
                        token,
                        userIp,
                        parsedToken.UserId,
                        parsedToken.IsletmeId,
                        parsedToken.FirmaId,
                        parsedToken.SubeId,
                        controller,
                        action,
                        localIp,
                        "" //Herhangi bir hata olursa buraya gönderilsin
                    );
                }
                catch (Exception ex)
                {
                    // A failed insert is only logged, and the request still continues.
                    _logger.LogError("Log kayıt hatası: " + ex.Message);
                }
            }

            // Sonraki middleware'e geç
            await _next(context);
        }

        private async Task<ParsedTokenDto?> ParseTokenAsync(string? token, INoSqlService noSqlService)
        {
            // A missing Authorization header gives a null token here.
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                var handler = new JwtSecurityTokenHandler();
                // Example: header "Bearer abc.def.ghi" becomes "abc.def.ghi" in Invoke; this
                // second split finds no space and leaves it unchanged.
                var tokenValue = handler.ReadJwtToken(token.Split(' ').Last());


                // The cache key follows the AuthToken claim when present: claim value 42 gives
                // "AuthToken:42"; without the claim the key is "Token:" plus the whole token.
                bool parseAuthToken = tokenValue.Payload.TryGetValue("AuthToken", out var authToken);


                var key = "Token:" + token;
                if (parseAuthToken)
                {
                    key = $"AuthToken:{authToken}";
                }

                // Blocks on the lookup's Result; any exception it raises is caught below and
                // yields null.
                var parsedToken = noSqlService.Get<ParsedTokenDto>(key, "main").Result;
                if (parsedToken is null)
                {
                    // On a cache miss the DTO is built from claims, and only claims present in the
                    // payload are set.
                    parsedToken = new ParsedTokenDto();
                    // Claim'leri çıkar
                    if (tokenValue.Payload.TryGetValue("UserId", out var userId))
                        parsedToken.UserId = long.Parse(userId.ToString()!);

                    // The id claims use long.Parse, so a non-numeric value throws and the whole
                    // parse returns null, which skips logging.
                    if (tokenValue.Payload.TryGetValue("IsletmeId", out var isletmeId))
                        parsedToken.IsletmeId = long.Parse(isletmeId.ToString()!);

                    if (tokenValue.Payload.TryGetValue("FirmaId", out var firmaId))
                        parsedToken.FirmaId = long.Parse(firmaId.ToString()!);

                    if (tokenValue.Payload.TryGetValue("SubeId", out var subeId))
                        parsedToken.SubeId = long.Parse(subeId.ToString()!);

                    if (tokenValue.Payload.TryGetValue("Yil", out var yil))
                        parsedToken.Yil = int.Parse(yil.ToString()!);

                    // These claims are copied as text, with no parsing.
                    if (tokenValue.Payload.TryGetValue("Source", out var Source))
                        parsedToken.Source = Source.ToString()!;

                    if (tokenValue.Payload.TryGetValue("KullaniciTipId", out var kullaniciTipIdStr))
                    {
                        parsedToken.KullaniciTipId = kullaniciTipIdStr.ToString()!;
                    }

                    if (tokenValue.Payload.TryGetValue("IsAdmin", out var isAdminStr))
                    {
                        parsedToken.IsAdmin = isAdminStr.ToString()!;
                    }

                    if (tokenValue.Payload.TryGetValue("IsSuperAdmin", out var isSuperAdminStr))
                    {
                        parsedToken.IsSuperAdmin = isSuperAdminStr.ToString()!;
                    }

                    // TryParse lets an unreadable date leave OlusturmaTarih unset instead of
                    // failing the parse.
                    if (tokenValue.Payload.TryGetValue("OlusturmaTarih", out var OlusturmaTarih)
                         && DateTime.TryParse(OlusturmaTarih.ToString(), out var ot))
                    {
                        parsedToken.OlusturmaTarih = ot;
                    }
                }
                return parsedToken;
            }
            catch (Exception ex)
            {
                // Malformed JWTs, bad numeric claims and cache errors all end here as null.
                _logger.LogError("Token çözümleme hatası: " + ex.Message);
                return null;
            }
        }


        private async Task InsertLogToDatabase(string method, string path, string body, string token, string? userIp, long? userId, long? isletmeId, long? firmaId, long? subeId, string? controller, string? action, string? localIp, string? error)
        {
            // Bağlantı dizesini yapılandırmadan al
            string? connectionString = _configuration.GetConnectionString("MSSQLConnection");

            // SQL ifadeni yaz
            string query = @"
        INSERT INTO TblApiRequestLogs (RequestDate, RequestMethod, RequestPath, RequestBody, Token, UserIP, UserId, IsletmeId, FirmaId, SubeId, Controller, Action, LocalIp)
        VALUES (@RequestDate, @RequestMethod, @RequestPath, @RequestBody, @Token, @UserIP, @UserId, @IsletmeId, @FirmaId, @SubeId, @Controller, @Action, @LocalIp)";

            // Opens one connection per logged request; both objects are disposed when the method
            // returns. RequestDate uses the server's local clock.
            using var connection = new SqlConnection(connectionString);
            using var command = new SqlCommand(query, connection);

            // Parametreleri ekle
            command.Parameters.AddWithValue("@RequestDate", DateTime.Now);
            command.Parameters.AddWithValue("@RequestMethod", method);
            command.Parameters.AddWithValue("@RequestPath", path);
            command.Parameters.AddWithValue("@RequestBody", body);
            // Missing strings are stored as empty text, not NULL.
            command.Parameters.AddWithValue("@Token", token ?? string.Empty);
            command.Parameters.AddWithValue("@UserIP", userIp ?? string.Empty);
            // Missing ids are sent as DBNull so those columns get SQL NULL.
            command.Parameters.AddWithValue("@UserId", (object?)userId ?? DBNull.Value);
            command.Parameters.AddWithValue("@IsletmeId", (object?)isletmeId ?? DBNull.Value);
            command.Parameters.AddWithValue("@FirmaId", (object?)firmaId ?? DBNull.Value);
            command.Parameters.AddWithValue("@SubeId", (object?)subeId ?? DBNull.Value);
            command.Parameters.AddWithValue("@Controller", controller ?? string.Empty);
            command.Parameters.AddWithValue("@Action", action ?? string.Empty);
            command.Parameters.AddWithValue("@LocalIp", localIp ?? string.Empty);

            // Bağlantı açık
            await connection.OpenAsync();
            // Connection and insert errors propagate to the catch in Invoke.
            await command.ExecuteNonQueryAsync();
        }
    }
}
