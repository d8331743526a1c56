/*
 * Binds DevExtreme grid load options from an MVC request. The ModelBinder attribute sends each
 * DataSourceLoadOptions parameter to the custom binder. The binder fills a new instance by looking
 * up, in the request's value provider, each key the DevExtreme parser asks for, and then reports
 * success.
 */
using DevExtreme.AspNet.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using DevExtreme.AspNet.Data.Helpers;

namespace Telvenor.Helper.DevExpress
{
    [ModelBinder(BinderType = typeof(DataSourceLoadOptionsBinder))]
    public class DataSourceLoadOptions : DataSourceLoadOptionsBase
    {
    }

    public class DataSourceLoadOptionsBinder : IModelBinder
    {
        public Task BindModelAsync(Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingContext bindingContext)
        {
            var loadOptions = new DataSourceLoadOptions();
            // A key missing from the request gives null through FirstOrDefault, so binding still
            // succeeds when no option is sent.
            DataSourceLoadOptionsParser.Parse(loadOptions, key => bindingContext.ValueProvider.GetValue(key).FirstOrDefault());
            bindingContext.Result = Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingResult.Success(loadOptions);
            return Task.CompletedTask;
        }
    }
}
