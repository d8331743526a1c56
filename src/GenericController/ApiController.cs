/*
 * Builds the context for each request before any action runs. It reads the LangId header and turns
 * a bearer JWT into tokenInfo, using a cached entry from the NoSql store when one exists. For
 * controllers built from configuration, it then points dbcontext at the database stored for the
 * token's IsletmeKodu. The constructor decides which path applies: a passed DbContext is kept,
 * while configuration means a new connection for each request. Under the Testing environment, both
 * the token reading and the connection lookup are skipped.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Model.General;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.IdentityModel.Tokens.Jwt;

namespace Telvenor.Helper.GenericController
{
    public class ApiController : Controller
    {
        /// <summary>
        /// Replaced in OnActionExecutionAsync for configuration-built controllers. The value set by
        /// the constructor is therefore only used when a DbContext was passed in, or under Testing.
        /// </summary>
        protected TSqlContext dbcontext;
        public INoSqlService NoSqlService { get; private set; }
        public IHostEnvironment _environment { get; }
        /// <summary>
        /// True only for the DbContext constructor. It turns off the per-request connection lookup.
        /// </summary>
        private readonly bool isContructedDbContext = false;
        protected readonly IConfiguration configuration;
        /// <summary>
        /// -1 means no usable LangId header arrived.
        /// </summary>
        protected long LangId = -1;
        /// <summary>
        /// Starts as an empty TokenInfo, so a request with no Authorization header still has one.
        /// The database key is then built from whatever IsletmeKodu a new TokenInfo holds.
        /// </summary>
        protected TokenInfo tokenInfo = new TokenInfo();
        public ApiController()
        {

        }
        public ApiController(DbContext dbcontext,INoSqlService noSqlService, IHostEnvironment? environment = null)
        {
            this.dbcontext = new TSqlContext(dbcontext);
            isContructedDbContext = true;
            NoSqlService = noSqlService;
            _environment = environment;

        }
        public ApiController(IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment? environment = null)
        {
            dbcontext = new TSqlContext(configuration);
            this.configuration = configuration;
            isContructedDbContext = false;
            NoSqlService = noSqlService;
            _environment=environment;
        }

        public ApiController(IConfiguration configuration, IWebHostEnvironment environment)
        {
            dbcontext = new TSqlContext(configuration);
            this.configuration = configuration;
            isContructedDbContext = false;
            _environment = environment;
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var isTesting = _environment != null && _environment.IsEnvironment("Testing");
            // A controller built without the store takes it from the request's services.
            NoSqlService ??= context.HttpContext.RequestServices.GetRequiredService<INoSqlService>();
            // A missing header gives an empty string, which skips token handling.
            string token = context.HttpContext.Request.Headers["Authorization"].ToString();
            // A non-numeric LangId header is ignored, and LangId stays -1.
            if (Request.Headers.TryGetValue("LangId", out var lang) && long.TryParse(lang, out var langId))
            {
                LangId = langId;
            }

            if (token != "" && !isTesting)
            {
                var handler = new JwtSecurityTokenHandler();
                // Takes the last space-separated part, so both "Bearer x" and a bare token are
                // accepted. ReadJwtToken only decodes the token so its payload claims can be read.
                var tokenValue = handler.ReadJwtToken(token.Split(' ').Last());
                bool parseAuthToken =tokenValue.Payload.TryGetValue("AuthToken",out var authToken);
                // Builds the cache key. With an AuthToken claim of 42, the key is "AuthToken:42".
                // Without that claim, a header "Bearer abc" becomes "Token:abc".
                var key = token.Replace("Bearer ", "Token:");
                if(parseAuthToken) key = $"AuthToken:{authToken}";
                var parsedToken = await NoSqlService.Get<ParsedTokenDto>(key);
                // On a cache miss, the claims are read straight from the token, and the result is
                // not written back to the store. long.Parse and int.Parse throw on a claim that is
                // not a whole number, which fails the request. A bad OlusturmaTarih is simply
                // skipped.
                if (parsedToken == null)
                {
                    parsedToken =new ParsedTokenDto();
                    if (tokenValue.Payload.TryGetValue("UserId", out var userId)) parsedToken.UserId = long.Parse(userId.ToString());
                    if (tokenValue.Payload.TryGetValue("IsletmeId", out var isletmeId)) parsedToken.IsletmeId = long.Parse(isletmeId.ToString());
                    if (tokenValue.Payload.TryGetValue("FirmaId", out var firmaId)) parsedToken.FirmaId = long.Parse(firmaId.ToString());
                    if (tokenValue.Payload.TryGetValue("SubeId", out var subeId)) parsedToken.SubeId = long.Parse(subeId.ToString());
                    if (tokenValue.Payload.TryGetValue("Yil", out var yil)) parsedToken.Yil = int.Parse(yil.ToString());
                    if (tokenValue.Payload.TryGetValue("Source", out var Source)) parsedToken.Source = Source.ToString();
                    if (tokenValue.Payload.TryGetValue("KullaniciTipId", out var kullaniciTipIdStr)) parsedToken.KullaniciTipId = kullaniciTipIdStr.ToString();
                    if (tokenValue.Payload.TryGetValue("IsAdmin", out var isAdminStr)) parsedToken.IsAdmin = isAdminStr.ToString();
                    if (tokenValue.Payload.TryGetValue("IsSuperAdmin", out var isSuperAdminStr)) parsedToken.IsSuperAdmin = isSuperAdminStr.ToString();
                    if (tokenValue.Payload.TryGetValue("OlusturmaTarih", out var OlusturmaTarih) &&
                        DateTime.TryParse(OlusturmaTarih.ToString(), out var ot))
                    {
                        parsedToken.OlusturmaTarih = ot;
                    }
                }
                tokenInfo =
                    new TokenInfo()
                    {
                        UserId = parsedToken.UserId,
                        IsletmeKodu = parsedToken.IsletmeId,
                        FirmaKodu = parsedToken.FirmaId,
                        SubeKodu = parsedToken.SubeId,
                        Yil= parsedToken.Yil,
                        Source = parsedToken.Source
                    };
                // The flag claims stay strings in ParsedTokenDto and are converted here. "true" or
                // "True" parse, but "1" does not, and any unparsed value leaves the TokenInfo
                // default in place.
                if (int.TryParse(parsedToken.KullaniciTipId, out var kullaniciTipId)) tokenInfo.KullaniciTipId = kullaniciTipId;
                if (bool.TryParse(parsedToken.IsAdmin, out var isAdmin)) tokenInfo.IsAdmin = isAdmin;
                if (bool.TryParse(parsedToken.IsSuperAdmin, out var isSuperAdmin)) tokenInfo.IsSuperAdmin = isSuperAdmin;

            }
            if (!isContructedDbContext && !isTesting)
            {
                // Looks up the connection prefix for each business. For example, an IsletmeKodu of
                // 7 reads "DbInfo:7".
                var key = $"DbInfo:{tokenInfo.IsletmeKodu}";
                var conSuf = await NoSqlService.GetString(key);
                // The template stored for a missing entry counts as missing until it is filled in.
                var sablon = "Data Source=sqlserver.example;Initial Catalog=GalbeLor";
                if (string.IsNullOrEmpty(conSuf) || conSuf == sablon)
                {
                    // Seeds the template under the key so the entry can be filled in later, then
                    // fails the request with NoSqlUzerindeDBInfoBilgisi.
                    await NoSqlService.SetString(key, sablon, null);
                    throw new TelvenorException<HelperHataKods>(HelperHataKods.NoSqlUzerindeDBInfoBilgisi);
                }
                // The stored prefix and the DbSecurity setting are joined with no separator, so
                // one of them must end or start with the semicolon.
                var connectionString=conSuf+configuration["Telvenor.Data:DbSecurity"];
                // DataTip falls back to MicrosoftSqlServer when unset. An unknown name makes
                // Enum.Parse throw.
                var dataTip = Enum.Parse<ConnectionType>(configuration["Telvenor.Data:DataTip"] ?? ConnectionType.MicrosoftSqlServer.ToString());
                dbcontext = new TSqlContext(connectionString, dataTip);
            }



            // Runs on every path, so the action's dbcontext always carries the current tokenInfo,
            // even when it is the empty one.
            dbcontext.SetToken(tokenInfo);
            await next();
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            base.OnActionExecuted(context);

        }
    }
}
