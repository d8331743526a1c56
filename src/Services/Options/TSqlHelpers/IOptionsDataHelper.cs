/*
 * Declares saving an OptionsModel into a TSqlExec. With no access modifier, the interface is
 * internal.
 */
using Telvenor.Data;
using Telvenor.Model.General;

namespace Telvenor.Helper.Services.Options.TSqlHelpers
{
    interface IOptionsDataHelper
    {
        TSqlExec OptionSave(OptionsModel optionsModel);
    }
}
