/*
 * Loads, saves and caches option rows for one module, whose name is derived from the
 * TOptionCoreBase type argument; each generic instantiation is its own static class. Reads go
 * through TSqlContext.Listele with a FilterOption whose Modul is overwritten, and the rows are
 * converted into a TOptionCoreBase object. Writes turn a single named value back into an
 * OptionsModel row that is saved with an insert-or-update command. SetParamsFromDatabase copies
 * the module's options for every id combination into the NoSQL store.
 */
using System.Collections.ObjectModel;
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.Options;
using Telvenor.Helper.Services.Options.TSqlHelpers;
using Telvenor.Model.General;

namespace Telvenor.Helper.Services.Options
{
    public static class OptionsOperationCache<TOptionCoreBase> where TOptionCoreBase : OptionCoreBase, new()
    {
        public static async Task<Collection<OptionsModel>> GetOptionsFromDb(FilterOption filterOption, TSqlContext sqlContext)
        {
            // Overwrites Modul on the caller's filter object.
            filterOption.Modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            var pcollec = await GetOptionsFromDb(sqlContext, filterOption);
            return pcollec;
        }
        private static async Task<Collection<OptionsModel>> GetOptionsFromDb(TSqlContext sqlContext, object filtermodel)
        {
            var paramlist = await sqlContext.Listele<OptionsModel>(filtermodel);           
            List<OptionsModel> optionsModels = new List<OptionsModel>();
            // A null result from Listele becomes an empty collection.
            if (paramlist!=null) optionsModels = paramlist.ToList();         
            return new Collection<OptionsModel>(optionsModels);
        }

        public static async Task<TOptionCoreBase> GetParams(FilterOption filter, TSqlContext sqlContext)
        {
            filter.Modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            var paramlist = await sqlContext.Listele<OptionsModel>(filter);
            if (paramlist != null) 
            {
                List<OptionsModel> optionsModels = paramlist.ToList(); 
                Collection<OptionsModel> list = new Collection<OptionsModel>(optionsModels);
                // Converts the rows to option objects and returns the first one, or the default
                // when there is none; a null list from Listele returns null.
                return (await list.ToOptionCoreBase<TOptionCoreBase>()).FirstOrDefault();
            }

            return null;
        }

        public static async Task<TOptionCoreBase> GetParams(TokenInfo token, TSqlContext sqlContext)
        {
            FilterOption filter = new FilterOption();
            // Copies IsletmeKodu, FirmaKodu and SubeKodu from the token into the filter's ids.
            filter.IsletmeId = token.IsletmeKodu;
            filter.FirmaId = token.FirmaKodu;
            filter.SubeId = token.SubeKodu;
            filter.Modul= await OptionHelpers.ModulName<TOptionCoreBase>();
            return await GetParams(filter, sqlContext);
        }

        public static async Task<Collection<OptionsModel>> GetParamList(FilterOption filter, TSqlContext sqlContext)
        {
            var param = await GetParams(filter, sqlContext);
            // When no options exist, an empty collection is returned rather than null.
            if (param == null) return new Collection<OptionsModel>();
            return await param.ToOptionModel();
        }

        public static async Task<OptionsModel> SetParam(FilterOption filter, string paramname, string paramvalue, TSqlContext sqlContext)
        {
            var param = await GetParams(filter, sqlContext);
            // With no stored options, starts from a new object carrying only the filter's three
            // ids, so the saved row belongs to that IsletmeId, FirmaId and SubeId.
            if (param == null) { param = new TOptionCoreBase() { IsletmeId = filter.IsletmeId, FirmaId = filter.FirmaId, SubeId = filter.SubeId }; }
            var opt = await param.SetOptionValue(paramname, paramvalue);
            opt.Modul = await OptionHelpers.ModulName<TOptionCoreBase>();
            OptionsDataSqlHelper helper = new OptionsDataSqlHelper();
            // The model supplies both the command text and the values for its @-parameters.
            await sqlContext.ExecuteAsync(helper.OptionSave(opt).Command,opt);
            return opt;
        }

        public static async Task SetParamsFromDatabase(TSqlContext sqlContext, INoSqlService noSqlService)
        {
            var modul = await OptionHelpers.ModulName<TOptionCoreBase>();    
            var paramlist = await sqlContext.QueryAsync<OptionsModel>(OptionsDataSqlHelper.GetOptionListByModul().Command, new FilterOption() { Modul = modul });
            List<OptionsModel> optionsModels = paramlist.ToList();
            // Distinct on the anonymous type compares the three ids by value, giving one entry per
            // combination.
            var isletmelist = optionsModels.Select(g => new { g.IsletmeId, g.FirmaId, g.SubeId }).Distinct().ToList();
            foreach (var item in isletmelist)
            {
                // For module "M" with ids 1, 2 and 3, the key is "M:1:2:3".
                string key = $"{modul}:{item.IsletmeId}:{item.FirmaId}:{item.SubeId}";
                Collection<OptionsModel> collection = new Collection<OptionsModel>(optionsModels.Where(w => w.IsletmeId == item.IsletmeId && w.FirmaId == item.FirmaId && w.SubeId == item.SubeId).ToList());
                TOptionCoreBase ritem = (await collection.ToOptionCoreBase<TOptionCoreBase>()).FirstOrDefault();
                await noSqlService.Set<TOptionCoreBase>(key, ritem, null, "main");
            }
        }
    }
}
