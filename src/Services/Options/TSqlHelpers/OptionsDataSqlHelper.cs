/*
 * Builds the T-SQL command texts used to save option rows in TblOptions and to list them.
 */
using Telvenor.Data;
using Telvenor.Model.General;

namespace Telvenor.Helper.Services.Options.TSqlHelpers
{
    public class OptionsDataSqlHelper : IOptionsDataHelper
    {
        public TSqlExec OptionSave(OptionsModel optionsModel)
        {           
            TSqlExec sqlExec = new TSqlExec()
            {
                Command="Declare @pid float\n"+
                        "SET @pid = 0\n"+
                        "SELECT @pid = Id FROM TblOptions WHERE Name = @Name AND IsletmeId = @IsletmeId AND FirmaId = @FirmaId AND SubeId = @SubeId AND Modul = @Modul\n"+
                        "IF @pid = 0\n"+
                        "BEGIN\n"+
                        $"    {DatabaseCommandHelper.TakeInsertCommand(optionsModel, false)}\n"+
                        "END\n"+
                        "ELSE\n"+
                        "BEGIN\n"+
                        "    UPDATE dbo.TblOptions SET ParamValue = @ParamValue WHERE Id = @pid\n"+
                        "END",               
                Item = optionsModel,
            };          
            return sqlExec;
        }

        public static TSqlExec GetOptionListByModul()
        {
            TSqlExec sqlExec = new TSqlExec()
            {
                Command = "select * from TblOptions where Modul=@Modul"
            };
            return sqlExec;
        }

    }
}
