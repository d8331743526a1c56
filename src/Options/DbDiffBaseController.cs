/*
 * Builds and applies SQL Server schema scripts that bring a tenant database in line with the model
 * classes found by reflection. GetDiffSql loads the model tables through GetTables and the live
 * tables through GetDbTables. It then produces a CREATE TABLE script for each missing Tbl table
 * and ALTER TABLE ADD lines for each missing column. SetDiffSql recomputes that list and runs only
 * the submitted scripts that match an entry exactly.
 */
using System.Reflection;
using Telvenor.Data;
using Telvenor.Helper.DbDiff;
using Telvenor.Helper.DbDiff.Models;
using Telvenor.Helper.GenericController;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Telvenor.Helper.Options;

public class DbDiffBaseController : ApiController
{
    private readonly IConfiguration _configuration;

    public DbDiffBaseController(IConfiguration configuration, INoSqlService noSqlService) : base(configuration, noSqlService)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Any type whose GetTable call throws is silently left out, so one unmappable model class
    /// doesn't stop the others from being compared.
    /// </summary>
    private static List<TelvenorTable> GetTables()
    {
        List<TelvenorTable> result = new();
        Type[] types = DbDiffManager.GetTypesInNamespace(Assembly.Load(FilterNameSpace), FilterNameSpace);
        foreach (Type type in types)
        {
            try
            {
                result.Add(DbDiffManager.GetTable(type));
            }
            catch (Exception)
            {
                // ignored
            }
        }

        return result;
    }

    /// <summary>
    /// The same value serves as both the assembly name to load and the namespace filter, and it is
    /// static, so changing it affects every instance.
    /// </summary>
    public static string FilterNameSpace { get; set; } = "Telvenor.Model.General";

    [HttpGet("GetDiffSql/{isletmeId}")]
    public async Task<IActionResult> GetDiffSql(long? isletmeId)
    {
        // The connection string is read per tenant from the key "DbInfo:{id}" in "main", using the
        // token's IsletmeKodu when isletmeId is null.
        string? con = await NoSqlService.GetString(
            $"DbInfo:{isletmeId ?? tokenInfo.IsletmeKodu}", "main");

        TSqlContext connection = new(con + _configuration["Telvenor.Data:DbSecurity"], ConnectionType.MsSql);


        List<TelvenorTable> localtables = GetTables();
        List<TelvenorTable> dbtables = await GetDbTables(connection);
        // Names are compared with ordinary string equality, so a table whose name differs from the
        // database only in case counts as missing.
        foreach (TelvenorTable item in localtables.Where(w => w.TableName.StartsWith("Tbl") && dbtables.All(a => a.TableName != w.TableName)))
        {
            // Each column line already ends in a newline, so the later Join with "," puts each
            // comma at the start of the next column line.
            IEnumerable<string> alanlar = item.Columns.Select(s =>
                $"[{s.Name}]           {DbDiffManager.LocalToSqlProp(s.PropType, s.StringLength)}          {(s.Required ? "NOT NULL" : "")} {(s.Key ? "IDENTITY(1,1) NOT NULL PRIMARY KEY" : "")}\n");

            // A ModelBase gets its Id and a ModelCoreBase its audit columns too, as in DbDiffManager's script.
            string taban = item.IsModelBase || item.IsModelCoreBase ? "[Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,\n" : "";
            if (item.IsModelCoreBase)
                taban += "[Silindi] bit NOT NULL DEFAULT 0,\n[Revizyon] bigint NOT NULL DEFAULT 0,\n[OlusturmaTarih] datetime2 NOT NULL DEFAULT getdate(),\n[DegisiklikTarih] datetime2 NULL,\n[OlusturanId] bigint NOT NULL DEFAULT -1,\n[DegistirenId] bigint NULL,\n[Guid] uniqueidentifier NOT NULL DEFAULT newid(),\n[Aktif] bit NOT NULL DEFAULT 0,\n[Onaylandi] bit NOT NULL DEFAULT 0,\n";
            // For example, a missing TblA with a plain base and column [Ad] gives "CREATE TABLE
            // TblA ( [Id] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,\n[Ad] ... )".
            var sql = $"CREATE TABLE {item.TableName} ( {taban}{string.Join(",", alanlar)} )\n    \n";
            item.Sql = sql;
        }

        foreach (TelvenorTable item in localtables.Where(w => w.TableName.StartsWith("Tbl") && dbtables.Any(a => a.TableName == w.TableName)))
        {
            TelvenorTable? dbtable = dbtables.FirstOrDefault(f => f.TableName == item.TableName);
            // For example, if the model TblA has columns Ad and Kod and the database has only Ad,
            // this yields "ALTER TABLE [TblA] ADD [Kod] ...\n".
            string sql = string.Join("", item.Columns.Where(w => dbtable != null && dbtable.Columns.All(a => w.Name != a.Name)).Select(s =>
                $"ALTER TABLE [{item.TableName}] ADD [{s.Name}] {DbDiffManager.LocalToSqlProp(s.PropType, s.StringLength)}\n"));
            // When no columns are missing, the table keeps the Sql it already had.
            if (!string.IsNullOrEmpty(sql))
                item.Sql = sql;
        }


        // Tables whose Sql is the empty string are dropped here, so only the entries with a script
        // go back to the caller.
        localtables = localtables.Where(w => w.Sql != "").ToList();
        // Vw entries get "create or alter view" placed before the Sql that came with the table.
        foreach (TelvenorTable item in localtables.Where(w => w.TableName.StartsWith("Vw")))
        {
            item.Sql = "create or alter view " + item.TableName + " as " + item.Sql;
        }
        return Ok(new h<List<TelvenorTable>>(localtables));
    }

    [HttpPost("SetDiffSql")]
    public async Task<IActionResult> SetDiffSql([FromQuery] long? isletmeId, [FromBody] List<string> body)
    {
        string? con = await NoSqlService.GetString(
            $"DbInfo:{isletmeId ?? tokenInfo.IsletmeKodu}", "main");

        TSqlContext connection = new(con + _configuration["Telvenor.Data:DbSecurity"], ConnectionType.MsSql);

        // Only the scripts that GetDiffSql lists for this isletme now are run.
        var farklar = ((await GetDiffSql(isletmeId) as OkObjectResult)?.Value as h<List<TelvenorTable>>)?.Data.Select(s => s.Sql).ToList() ?? new();
        List<string> result = new();
        foreach (var item in body)
        {
            try
            {
                // The check is a lowercase substring match, so any script containing these letters
                // anywhere is refused without being run.
                if (item.ToLower().Contains("delete")|| item.ToLower().Contains("drop"))
                {
                    result.Add("Sorgular Delete veya Drop İçeremez");
                }
                else if (!farklar.Contains(item))
                {
                    result.Add("Sorgu GetDiffSql farkları arasında yok");
                }
                else
                {
                    // The count returned by ExecuteAsync is reported alongside the success text.
                    long kayit = await connection.ExecuteAsync(item);
                    result.Add($"Başarılı ({kayit})");
                }
            }
            catch (Exception e)
            {
                result.Add(e.Message);
            }
        }

        // There is one result string per submitted script, in the same order as the body.
        return Ok(new h<List<string>>(result));
    }

    private static async Task<List<TelvenorTable>> GetDbTables(TSqlContext connection)
    {
        // Only table names come from sys.Tables; columns are filled in by one GetDbTable call per
        // table below.
        IEnumerable<TelvenorTable> dbtables = await connection.QueryAsync<TelvenorTable>("SELECT name TableName FROM sys.Tables");
        DbDiffManager dbDiffManager = new(connection.GetNewConnection.ConnectionString, "Telvenor.Model.General");
        foreach (TelvenorTable item in dbtables)
        {
            TelvenorTable _item = 
                await dbDiffManager.GetDbTable(item.TableName);
            item.Columns = _item.Columns;
        }

        return dbtables.ToList();
    }
}
