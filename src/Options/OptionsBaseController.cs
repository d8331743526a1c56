/*
 * A generic controller that serves option values scoped to the caller's IsletmeKodu, FirmaKodu and
 * SubeKodu, all taken from tokenInfo. GetOption reads a cached JSON string from the NoSQL store.
 * On a miss it falls back to OptionsOperationCache.GetParams over dbcontext and stores the result
 * back. GetModulOptions reads its list straight through OptionsOperationCache with no store
 * lookup. SetOptionAll writes each parameter and then hands dbcontext and the store to
 * SetParamsFromDatabase.
 */
using Telvenor.Helper.GenericController;
using Telvenor.Helper.Services.Options;
using Telvenor.Model.General;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Telvenor.Helper.Options
{
    public class OptionsBaseController<TOptionCoreBase> : ApiController where TOptionCoreBase : OptionCoreBase, new()
    {
        private readonly INoSqlService _noSqlService;
        /// <summary>
        /// This constructor leaves _noSqlService null, so GetOption and SetOptionAll need the other
        /// constructor.
        /// </summary>
        public OptionsBaseController() : base() { }

        public OptionsBaseController(
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            TokenInfo token, INoSqlService noSqlService) : base(configuration, noSqlService)
        {
            _noSqlService = noSqlService;
            // The token goes into the inherited tokenInfo, whose three codes scope every read and
            // write below.
            tokenInfo = token;
        }

        [HttpGet("GetModulOptions")]
        public virtual async Task<IActionResult> GetModulOptions()
        {
            var result = await OptionsOperationCache<TOptionCoreBase>.GetParamList(new FilterOption
            {
                IsletmeId = tokenInfo.IsletmeKodu,
                FirmaId = tokenInfo.FirmaKodu,
                SubeId = tokenInfo.SubeKodu
            }, dbcontext);
            return Ok(result);
        }

        [HttpGet("GetOption")]
        public virtual async Task<IActionResult> GetOption()
        {
            var modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            // With module name M and codes 1, 2 and 3, the key is "M:1:2:3", so each combination
            // of the three codes gets its own cache entry.
            var key = $"{modul}:{tokenInfo.IsletmeKodu}:{tokenInfo.FirmaKodu}:{tokenInfo.SubeKodu}";
            var valstr = await _noSqlService.GetString(key);
            TOptionCoreBase? val = default;
            // An absent key or a stored literal "null" skips deserialization, so val stays null and
            // the database branch below runs.
            if (valstr != null && valstr != "null")
                val = System.Text.Json.JsonSerializer.Deserialize<TOptionCoreBase>(valstr);
            if (val == null)
            {
                val = await OptionsOperationCache<TOptionCoreBase>.GetParams(new FilterOption
                {
                    IsletmeId = tokenInfo.IsletmeKodu,
                    FirmaId = tokenInfo.FirmaKodu,
                    SubeId = tokenInfo.SubeKodu
                }, dbcontext);

                // The database result is written back with no expiry value, so the next call with
                // the same key is answered from the store.
                await _noSqlService.Set<TOptionCoreBase>(key, val, null);
            }

            return Ok(val);
        }

        [HttpPost("SetOptionAll")]
        public virtual async Task<IActionResult> SetOptionAll([FromBody] List<SetOption> setOption)
        {
            foreach (var item in setOption)
            {
                // Every entry is written separately with the same three-code scope, and an empty
                // list writes nothing.
                await OptionsOperationCache<TOptionCoreBase>.SetParam(new FilterOption
                {
                    IsletmeId = tokenInfo.IsletmeKodu,
                    FirmaId = tokenInfo.FirmaKodu,
                    SubeId = tokenInfo.SubeKodu
                }, item.paramname, item.paramvalue, dbcontext);
            }
            // This runs once after the loop, not once per item, and it still runs for an empty
            // list.
            await OptionsOperationCache<TOptionCoreBase>.SetParamsFromDatabase(dbcontext, _noSqlService);
            return Ok();
        }
    }
}
