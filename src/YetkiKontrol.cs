/*
 * Enforces per-menu permissions on MVC actions. The YetkiKontrol attribute names a menu Guid and
 * an action kind, and the filter it creates checks an authenticated bearer token against the
 * user's group and personal navigation rights. Token claims come from a cached ParsedTokenDto in
 * the NoSql store when one exists, otherwise from the JWT payload. Admins and super-admins skip
 * the database check. Other users get a BadRequest carrying a permission error code when the
 * required right is missing or no right row exists.
 */
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Attribute.Models;
using Telvenor.Model.General;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Hosting;
 
namespace Telvenor.Helper;

public class YetkiKontrol : TypeFilterAttribute
{
    /// <summary>
    /// TypeFilterAttribute creates YetkiRequirementFilter through dependency injection. The Yetki
    /// built here is passed as the explicit argument, while configuration and INoSqlService are
    /// resolved from services.
    /// </summary>
    public YetkiKontrol(string Guid, string AuthType)
       : base(typeof(YetkiRequirementFilter))
    {
        Arguments = new object[] { new Yetki(Guid, AuthType) };
    }
}

public class YetkiRequirementFilter : IAuthorizationFilter
{
    private readonly Yetki _yetki;
    private readonly IConfiguration _configuration;
    private readonly INoSqlService _noSqlService;

    public YetkiRequirementFilter(Yetki yetki, IConfiguration configuration, INoSqlService noSqlService, IHostEnvironment environment = null)
    {
        _yetki = yetki;
        _configuration = configuration;
        _noSqlService = noSqlService;
    }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var authToken = context.HttpContext.Request.Headers["Authorization"].ToString();
        // Only a token that authentication validated (signature and expiry) is read below.
        if (string.IsNullOrEmpty(authToken) || context.HttpContext.User.Identity?.IsAuthenticated != true)
        {
            context.Result = new UnauthorizedResult();
        }
        else
        {
            var handler = new JwtSecurityTokenHandler();
            // The token is taken from the part after the last space, so "Bearer abc.def.ghi" gives
            // abc.def.ghi; a header without a space is used whole.
            var tokenValue = handler.ReadJwtToken(authToken.Split(' ').Last());

            var parseAuthToken = tokenValue.Payload.TryGetValue("AuthToken", out var authTokenClaim);
            // The cache key is AuthToken:<claim> when the payload has an AuthToken claim.
            // Otherwise it is the raw header with "Bearer " replaced, so "Bearer xyz" becomes
            // Token:xyz.
            var tokenKey = authToken.Replace("Bearer ", "Token:");
            if (parseAuthToken)
            {
                tokenKey = $"AuthToken:{authTokenClaim}";
            }

            // OnAuthorization is synchronous, so it blocks on the async lookup. An expired cache
            // entry comes back null and falls through to parsing the payload.
            var tokenDto = _noSqlService.Get<ParsedTokenDto>(key: tokenKey).Result;

            // The fallback copies only the claims present in the payload, leaving absent ones at
            // their defaults. A numeric claim whose text is not a number makes long.Parse or
            // int.Parse throw.
            if (tokenDto == null)
            {
                tokenDto = new ParsedTokenDto();

                if (tokenValue.Payload.TryGetValue("UserId", out var userId))
                    tokenDto.UserId = long.Parse(userId.ToString());

                if (tokenValue.Payload.TryGetValue("IsletmeId", out var isletmeId))
                    tokenDto.IsletmeId = long.Parse(isletmeId.ToString());

                if (tokenValue.Payload.TryGetValue("FirmaId", out var firmaId))
                    tokenDto.FirmaId = long.Parse(firmaId.ToString());

                if (tokenValue.Payload.TryGetValue("SubeId", out var subeId))
                    tokenDto.SubeId = long.Parse(subeId.ToString());

                if (tokenValue.Payload.TryGetValue("Yil", out var Yil))
                    tokenDto.Yil = int.Parse(Yil.ToString());

                if (tokenValue.Payload.TryGetValue("Source", out var Source))
                    tokenDto.Source = Source.ToString();

                if (tokenValue.Payload.TryGetValue("KullaniciTipId", out var KullaniciTipId))
                    tokenDto.KullaniciTipId = KullaniciTipId.ToString();

                if (tokenValue.Payload.TryGetValue("IsAdmin", out var IsAdmin))
                    tokenDto.IsAdmin = IsAdmin.ToString();

                if (tokenValue.Payload.TryGetValue("IsSuperAdmin", out var IsSuperAdmin))
                    tokenDto.IsSuperAdmin = IsSuperAdmin.ToString();

                // A date claim that does not parse is skipped rather than thrown.
                if (tokenValue.Payload.TryGetValue("OlusturmaTarih", out var OlusturmaTarih) && DateTime.TryParse(OlusturmaTarih.ToString(),out var dateTime))
                {
                    tokenDto.OlusturmaTarih = dateTime;
                }
            }

            // Convert.ToBoolean maps null to false and accepts True or False text in any case; any
            // other text, such as 1, throws FormatException.
            var identity = new TokenInfo()
            {
                UserId = tokenDto.UserId,
                IsletmeKodu = tokenDto.IsletmeId,
                FirmaKodu = tokenDto.FirmaId,
                SubeKodu = tokenDto.SubeId,
                Yil = tokenDto.Yil,
                Source = tokenDto.Source,
                IsAdmin = System.Convert.ToBoolean(tokenDto.IsAdmin),
                IsSuperAdmin = System.Convert.ToBoolean(tokenDto.IsSuperAdmin)
            };

            // For admins and super-admins context.Result stays unset, so the action runs without a
            // database lookup.
            if (!identity.IsAdmin && !identity.IsSuperAdmin)
            {
                var tsqlContext = new TSqlContext(_configuration);

                NavigationYetki yetkiler = null;
                // The menu is looked up by the attribute's Guid. If there is no menu, yetkiler
                // stays null and the request is rejected below.
                var menu = tsqlContext.FirstAsync<AppMenu>(new { Guid = _yetki.Guid }).Result;
                if (menu != null)
                {
                    List<long?> kullaniciGrupIdler = new();
                    var kullaniciGruplari = tsqlContext.Listele<VwGeneralGrupKullaniciInfo>(new
                    { KullaniciId = identity.UserId }).Result;

                    // Collects the ids of the groups the user belongs to, so that rows granted to
                    // a group match as well as rows granted to the user directly.
                    foreach (var kullaniciGrupId in kullaniciGruplari.Select(x => x.GrupId).ToList()) kullaniciGrupIdler.Add(kullaniciGrupId);
                    // list holds every matching right row. yetkiler is the first result of the
                    // same query run again, and it serves as the object the rights are merged
                    // into.
                    var list = tsqlContext.Listele<NavigationYetki>(new
                    { NavigationId = menu.NavigationId }, identity, true).Result
                    .Where(x => kullaniciGrupIdler.Contains(x.KulGrupId) || x.KullaniciId == identity.UserId).
                    ToList();

                    yetkiler = tsqlContext.Listele<NavigationYetki>(new
                    { NavigationId = menu.NavigationId }, identity, true).Result
                    .Where(x => kullaniciGrupIdler.Contains(x.KulGrupId) || x.KullaniciId == identity.UserId)
                    .FirstOrDefault();

                    if (yetkiler != null)
                    {
                        // Rights are OR-merged: one row allowing only Okuma and another allowing
                        // only Silme leave yetkiler with both set to true.
                        foreach (var item in list)
                        {
                            if (item.Okuma.Value) yetkiler.Okuma = true;
                            if (item.Silme.Value) yetkiler.Silme = true;
                            if (item.Degistirme.Value) yetkiler.Degistirme = true;
                            if (item.Ekleme.Value) yetkiler.Ekleme = true;
                        }
                    }
                }

                if (yetkiler != null)
                {
                    // Only the AuthType strings Ekleme, Okuma, Silme and Degistirme are checked;
                    // any other AuthType passes once a right row exists.
                    if (_yetki.AuthType == "Ekleme" && !yetkiler.Ekleme.Value)
                    {
                        context.Result = new BadRequestObjectResult(
                  new TelvenorException<HelperHataKods>(HelperHataKods.EklemeYetkinizYok)
              );
                    }
                    else if (_yetki.AuthType == "Okuma" && !yetkiler.Okuma.Value)
                    {
                        context.Result = new BadRequestObjectResult(
                  new TelvenorException<HelperHataKods>(HelperHataKods.OkumaYetkinizYok)
              );
                    }
                    else if (_yetki.AuthType == "Silme" && !yetkiler.Silme.Value)
                    {
                        context.Result = new BadRequestObjectResult(
                    new TelvenorException<HelperHataKods>(HelperHataKods.SilmeYetkinizYok)
                );
                    }
                    else if (_yetki.AuthType == "Degistirme" && !yetkiler.Degistirme.Value)
                    {
                        context.Result = new BadRequestObjectResult(
                    new TelvenorException<HelperHataKods>(HelperHataKods.DegistirmeYetkinizYok)
                );
                    }
                }
                else
                {
                    // When no menu or no matching right row is found, the request is rejected with
                    // EklemeYetkinizYok, whatever the AuthType.
                    context.Result = new BadRequestObjectResult(
            new TelvenorException<HelperHataKods>(HelperHataKods.EklemeYetkinizYok)
        );
                }
            }
        }
    }
}
