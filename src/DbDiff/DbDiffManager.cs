/*
 * Builds SQL Server DDL from model classes found by reflection, and can also run it. GetTable
 * turns a model type's attributes into a TelvenorTable. DbDiff compares that table with the
 * catalog and returns one of three results: a CREATE TABLE script when the table is missing, ALTER
 * TABLE ADD lines for columns whose names are absent, or a view script for a "Vw" model. DbUpdate
 * runs the script for one type, and DbUpdateAll runs it for every type picked by FilterNameSpace;
 * both use the dbContext built in the constructor. Existing table columns are never dropped or
 * changed.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Reflection;
using System.Threading.Tasks;

using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Telvenor.Helper.DbDiff.Models;
using System.Data;
using Telvenor.Data;
using Telvenor.Data.MsSQL;
using Telvenor.Exceptions;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Data.Common;
using System.Collections.Generic;

namespace Telvenor.Helper.DbDiff
{
    public class DbDiffManager
    {
        /// <summary>
        /// DbDiff, GetDbTable, DbUpdate and DbUpdateAll all use this context. Because it is public
        /// and settable, a caller can swap the connection after construction.
        /// </summary>
        public TSqlContext dbContext{ get;set; }
        /// <summary>
        /// DbUpdateAll uses this value twice: as the name of the assembly to load, and as the
        /// substring that type full names must contain. The assembly must therefore carry the
        /// namespace's name.
        /// </summary>
        private string FilterNameSpace { get; set; }
        public DbDiffManager(string connectionString, string filterNameSpace = "Telvenor.Model.General")
        {
            // This runs before the context is created, and every new manager runs it again.
            CommandHelperExtention.UseSql();
            dbContext = new TSqlContext(connectionString, Telvenor.Data.ConnectionType.Default);
            this.FilterNameSpace = filterNameSpace;
        }
        /// <summary>
        /// Proje namespace üzerinden data modellerinin geçirildiği method  data modellerin db'ye kayıt edilmesinde kullanılır.
        /// </summary>
        public static Type[] GetTypesInNamespace(Assembly assembly, string nameSpace)
        {

            // Types match by substring, not by prefix or equality, so "Telvenor.Model.General"
            // also picks up nested namespaces such as "Telvenor.Model.General.Tanim".
            // Assembly.GetTypes returns non-public types too. Any matched type without a
            // TableAttribute later fails in GetTable.
            return assembly.GetTypes().Where(t => t.FullName != null && t.FullName.Contains(nameSpace)).ToArray();
        }

        /// <summary>
        /// Kaynak kodlardan Veri modelindeki field'leri TelvenorTable yapısına çevirir
        /// Not :
        /// Property'leri okurken Notmapped attribute eklemeyi unutmayalım.
        /// </summary>
        public static TelvenorTable GetTable(Type t)
        {

     
            // Because inherit is false, a TableAttribute declared only on a base class does not
            // count.
            var attrs = t.GetCustomAttributes(typeof(TableAttribute), false);
            if (!attrs.Any())
            {
              
                // Every model must carry a TableAttribute; a type without one stops the diff with
                // TableAttributeYok.
                throw new TelvenorException<HelperHataKods>(HelperHataKods.TableAttributeYok);
            }
            // The attribute's Name becomes the database table name in every generated statement
            // and in the "Vw" test.
            var databaseTableName = (attrs.First() as TableAttribute)?.Name;
            
          
            var columns = new List<TelvenorColumn>();
            // Only the direct base type is compared. A model two levels below ModelBase gets
            // neither flag, so its inherited properties become ordinary columns and no base
            // columns are generated.
            bool isModelBase= t.BaseType == typeof(Telvenor.Model.General.ModelBase);
            bool isModelCoreBase= t.BaseType == typeof(Telvenor.Model.General.ModelCoreBase);
            // GetProperties returns all public properties, inherited ones included, which is why
            // base-class properties are filtered out by name just below.
            foreach (var pinfo in t.GetProperties())
            {

                //modelin inherit yapısından gelen alanlar atlanır
                if (isModelBase && typeof(Telvenor.Model.General.ModelBase).GetProperties().Any(a=>a.Name==pinfo.Name))
                    continue;
                // A property is skipped whenever any base property shares its name. For example, a
                // model property named Aktif on a ModelCoreBase model never becomes a column.
                if (isModelCoreBase && typeof(Telvenor.Model.General.ModelCoreBase).GetProperties().Any(a => a.Name == pinfo.Name))
                    continue;


                var notMappedAttrs = pinfo.GetCustomAttributes(typeof(NotMappedAttribute), false);  //notmapped ise devam;
                var foreignAttrs = pinfo.GetCustomAttributes(typeof(ForeignKeyAttribute), false);   //foreignkey attr varsa kolona ekle
                if (!notMappedAttrs.Any())
                {
                    var requiredAttrs = pinfo.GetCustomAttributes(typeof(RequiredAttribute), false);
                    var stringLengthAttr = pinfo.GetCustomAttributes(typeof(StringLengthAttribute), false);
                    var keyAttr= pinfo.GetCustomAttributes(typeof(KeyAttribute), false);
                    var indexKeyAttr = pinfo.GetCustomAttributes(typeof(Telvenor.Model.General.IndexKeyAttribute), false);
                    var defaultAttr = pinfo.GetCustomAttributes(typeof(System.ComponentModel.DefaultValueAttribute), false);
                    var col = new TelvenorColumn
                    {
                        Name = pinfo.Name,
                        PropType = (Nullable.GetUnderlyingType(pinfo.PropertyType) ?? pinfo.PropertyType).Name,
                        Required = requiredAttrs.Any(),
                        StringLength = stringLengthAttr.Any()?((StringLengthAttribute)stringLengthAttr.First()).MaximumLength:0,
                        Key= keyAttr.Any(),                       
                        ForeignKey=foreignAttrs.Any()? ((ForeignKeyAttribute)foreignAttrs.First()).Name:""
                    };
                    if (indexKeyAttr.Any()) {
                        // Unique stays false unless an IndexKeyAttribute is present. DbDiff emits
                        // a UNIQUE constraint only when it creates the table.
                        col.Unique = ((Telvenor.Model.General.IndexKeyAttribute)indexKeyAttr.First()).IsUnique;
                    }
                    if (defaultAttr.Any())
                    {
                        col.Default = ((System.ComponentModel.DefaultValueAttribute)defaultAttr.First()).Value;
                    }
                    columns.Add(col);
                }
            }

            // Tablo ismi Vw ile başlıyor ise CreateAlterSql property değerinden create/alter ifadelerini çekiyor
            string sqlCreateAlter = string.Empty;
            // The prefix test is case-sensitive, so a name like "vwRapor" is handled as a table.
            if (databaseTableName.StartsWith("Vw"))
            {
                try
                {
                    // This needs a public parameterless constructor and a readable CreateAlterSql
                    // property. Any failure here, including a null value, is swallowed and leaves
                    // Sql empty, which DbDiff turns into an empty script.
                    var objInstance = Activator.CreateInstance(t);
                    sqlCreateAlter = t.GetProperty("CreateAlterSql")
                                                                .GetValue(objInstance).ToString();

            
                }
                catch (Exception ex)
                {
                    
                }
            }

            var table = new TelvenorTable
            {
                TableName = databaseTableName,
                Columns = columns,
                Sql = sqlCreateAlter,
                IsModelBase = isModelBase,
                IsModelCoreBase = isModelCoreBase
            };

           
            return table;
        }

  

        /// <summary>
        /// Returns a full CREATE TABLE script when the table is absent, otherwise one ALTER TABLE
        /// ADD line per column whose name is missing in the database, or an empty string when
        /// nothing differs. A "Vw" model gives its create or alter view script.
        /// </summary>
        public async Task<string> DbDiff(Type table)
        {
            // Exceptions from GetTable, such as a missing TableAttribute, pass straight to the
            // caller.
            var item = GetTable(table);
            if (item.TableName.StartsWith("Vw"))
                return string.IsNullOrEmpty(item.Sql) ? "" : "create or alter view " + item.TableName + " as " + item.Sql;

            // Looks only at sys.tables by name, so a table in another schema with this name is not
            // found.
            var dbtables = await dbContext.QueryAsync<TelvenorTable>("SELECT name TableName FROM sys.Tables where name=@tableName", new { tableName = item.TableName });
            // When the table is absent, the whole script, constraints included, is built as one
            // string and executed later as a single command.
            if (!dbtables.Any())
            {
                // Each column with Unique set gets one UNIQUE NONCLUSTERED constraint named
                // UK_{table}_{column}; for example, table Urun with column Kod gives UK_Urun_Kod.
                var uniqColumnList = string.Join("", item.Columns.Where(w => w.Unique).Select(s => $"ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [UK_{item.TableName}_{s.Name}] UNIQUE NONCLUSTERED \n(\n	[{s.Name}] ASC\n)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = OFF) ON [PRIMARY]\n"));
                // The constraint name uses the referenced table and the column, so two columns
                // pointing to the same table get names of their own.
                var foreginKeyColumnList = string.Join("", item.Columns.Where(w => !string.IsNullOrEmpty(w.ForeignKey)).Select(s => $"ALTER TABLE [dbo].[{item.TableName}]  WITH CHECK ADD  CONSTRAINT [FK_{item.TableName}_{s.ForeignKey}_{s.Name}] FOREIGN KEY([{s.Name}])\nREFERENCES [dbo].[{s.ForeignKey}] ([Id])\n\nALTER TABLE [dbo].[{item.TableName}] CHECK CONSTRAINT [FK_{item.TableName}_{s.ForeignKey}_{s.Name}]\n"));


                // The ModelCoreBase audit columns (or the ModelBase Id) come first, then the
                // model's own columns.
                var createTableSql = $@"
            SET ANSI_NULLS ON

SET QUOTED_IDENTIFIER ON

CREATE TABLE [dbo].[{item.TableName}](
	{(item.IsModelCoreBase?"[Id] [bigint] IDENTITY(1,1) NOT NULL,"+ 
	"\n	[Silindi] [bit] NOT NULL,"+
	"\n	[Revizyon] [bigint] NOT NULL,"+
	"\n	[OlusturmaTarih] [datetime2](7) NOT NULL,"+
	"\n	[DegisiklikTarih] [datetime2](7) NULL,"+
	"\n	[OlusturanId] [bigint] NOT NULL,"+
	"\n	[DegistirenId] [bigint] NULL,"+
	"\n	[Guid] [uniqueidentifier] NOT NULL,"+
	"\n	[Aktif] [bit] NOT NULL,"+
	"\n	[Onaylandi] [bit] NOT NULL,":"")}{(item.IsModelBase?"[Id] [bigint] IDENTITY(1,1) NOT NULL,":"")}
	{string.Join(",\n	", item.Columns.Select(s => $"[{s.Name}] {LocalToSqlProp(s.PropType, s.StringLength)} {(s.Required ? "NOT NULL" : "NULL")}"))}
) ON [PRIMARY]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [PK_{item.TableName}] PRIMARY KEY CLUSTERED 
(
	[Id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]

SET ANSI_PADDING ON

{uniqColumnList}

{foreginKeyColumnList}

{(item.IsModelCoreBase? $@"ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Silindi]  DEFAULT ((0)) FOR [Silindi]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Revizyon]  DEFAULT ((0)) FOR [Revizyon]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_OlusturmaTarih]  DEFAULT (getdate()) FOR [OlusturmaTarih]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_OlusturanId]  DEFAULT ((-1)) FOR [OlusturanId]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Guid]  DEFAULT (newid()) FOR [Guid]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Aktif]  DEFAULT ((0)) FOR [Aktif]

ALTER TABLE [dbo].[{item.TableName}] ADD  CONSTRAINT [DF_{item.TableName}_Onaylandi]  DEFAULT ((0)) FOR [Onaylandi]
":"")}
";
                // Whatever the base class, the script adds a PRIMARY KEY on [Id], so a model with
                // neither base must declare an Id property itself. The model's own columns are NOT
                // NULL only when the property has [Required].
                return createTableSql;
            }
            // The table exists, so only its column names are fetched and compared.
            var dbtable = await GetDbTable(item.TableName);
            // A column is added when no database column has the same name, using a case-sensitive
            // compare. Types, lengths and nullability of existing columns are not compared, and
            // added columns get no NULL/NOT NULL or constraints. For example, a property Kod with
            // StringLength(20) missing from table Urun gives "ALTER TABLE [Urun] ADD [Kod]
            // varchar(20)\n"; when every column is present the result is "".
            var sql = string.Join("",item.Columns.Where(w => dbtable != null && dbtable.Columns.All(a => w.Name != a.Name)).Select(s => $"ALTER TABLE [{item.TableName}] ADD [{s.Name}] {LocalToSqlProp(s.PropType, s.StringLength)}\n"));
            return sql;
        }
        public async Task<string> DbUpdate(Type table)
        {
          
            
            // DbDiff runs outside the try, so its errors propagate to the caller instead of
            // becoming a "Hata" string.
            var result = await this.DbDiff(table);
            try
            {
                                
                if (!string.IsNullOrEmpty(result))
                    await dbContext.ExecuteAsync(result);
                // "Başarılı" is returned even when there was nothing to run.
                return "Başarılı";
            }
            catch (Exception ex)
            {

                    // Execution errors come back as text containing the message and stack trace,
                    // not as an exception.
                    return ("Hata - " + ex.Message + " - " + ex.StackTrace);
            }
        }

        public async Task<List<string>> DbUpdateAll()
        {
            List<string> result = new List<string>();

            // Assembly.Load treats FilterNameSpace as an assembly name. If no assembly has that
            // name, it throws before any type is processed, outside the per-type try.
            var typelist = GetTypesInNamespace(System.Reflection.Assembly.Load(FilterNameSpace), FilterNameSpace);

            // Each type's script is executed before the next type is diffed.
            foreach (var table in typelist)
            {
                try
                {
                    // Inside the try: a failing model gets its own "Hata" line and the run goes on.
                    var diff = await this.DbDiff(table);
                    if (!string.IsNullOrEmpty(diff))
                    {
                        var v = await dbContext.ExecuteAsync(diff);
                        // The result line holds the type's full name followed by whatever
                        // ExecuteAsync returned.
                        result.Add(table.FullName+" - "+v.ToString());
                    }
                    else
                    {
                        // An empty diff means the table's column names all match, or a "Vw" model
                        // produced no SQL.
                        result.Add(table.FullName + " - Fark yok");
                    }
                }
                catch (Exception ex)
                {

                    result.Add(table.FullName + " - Hata - " + ex.Message);
                }
            }
            return result;
        }


        public async Task<TelvenorTable> GetDbTable(string tableName)
        {
            // The query filters only by TABLE_NAME, so same-named tables in other schemas add
            // their columns too. The CASE maps SQL types to C# keyword names with an UNKNOWN_
            // fallback, though DbDiff compares only Name.
            var columns = (await dbContext.QueryAsync<TelvenorColumn>(@"
SELECT COLUMN_NAME Name, 
        CASE DATA_TYPE
            WHEN 'bigint' THEN 'long'  
            WHEN 'binary' THEN 'byte[]'  
            WHEN 'bit' THEN 'bool'  
            WHEN 'char' THEN 'string'  
            WHEN 'date' THEN 'DateTime'  
            WHEN 'datetime' THEN 'DateTime'  
            WHEN 'datetime2' then 'DateTime'  
            WHEN 'datetimeoffset' THEN 'DateTimeOffset'  
            WHEN 'decimal' THEN 'decimal'  
            WHEN 'float' THEN 'float'  
            WHEN 'image' THEN 'byte[]'  
            WHEN 'int' THEN 'int'  
            WHEN 'money' THEN 'decimal'  
            WHEN 'nchar' THEN 'char'  
            WHEN 'ntext' THEN 'string'  
            WHEN 'numeric' THEN 'decimal'  
            WHEN 'nvarchar' THEN 'string'  
            WHEN 'real' THEN 'double'  
            WHEN 'smalldatetime' THEN 'DateTime'  
            WHEN 'smallint' THEN 'short'  
            WHEN 'smallmoney' THEN 'decimal'  
            WHEN 'text' THEN 'string'  
            WHEN 'time' THEN 'TimeSpan'  
            WHEN 'timestamp' THEN 'DateTime'  
            WHEN 'tinyint' THEN 'byte'  
            WHEN 'uniqueidentifier' THEN 'Guid'  
            WHEN 'varbinary' THEN 'byte[]'  
            WHEN 'varchar' THEN 'string'  
            ELSE 'UNKNOWN_' + DATA_TYPE  
        END PropType  
FROM INFORMATION_SCHEMA.COLUMNS
WHERE TABLE_NAME = @tableName", new { tableName })).ToList();
            // Only Columns is filled; TableName and the base flags are left unset.
            return new TelvenorTable { Columns = columns };
        }

        /// <summary>
        /// Any type not listed, string included, becomes varchar; e.g. length 50 gives varchar(50),
        /// length 0 gives varchar(MAX). GetTable gives Type.Name (of the underlying type for a
        /// nullable), such as "Int64" and "Boolean"; the C# keywords are kept for other callers.
        /// </summary>
        public static string LocalToSqlProp(string propType,int stringLength)
        {
            // Matching is exact and case-sensitive. Both keyword spellings ("long") and Type.Name
            // spellings ("Int64") are listed, while "String" falls to the default.
            return propType
                switch
            {
                "long" => "bigint",
                "bool" => "bit",
                "char" => "nchar",
                "byte" => "tinyint",
                "Guid" => "uniqueidentifier",
                "byte[]" => "binary",
                "double" => "real",
                "Boolean" => "bit",
                "decimal" => "decimal",
                "DateTime" => "datetime2",
                "TimeSpan" => "time",
                "float" => "float",
                "Int32" => "int",
                "Int64" => "bigint",
                "Int16" => "smallint",
                "Byte" => "tinyint",
                "Decimal" => "decimal",
                "Double" => "real",
                "Single" => "float",
                "Char" => "nchar",
                "Byte[]" => "binary",
                "short" => "smallint",
                "DateTimeOffset" => "datetimeoffset",
                _ => $"varchar({(stringLength == 0 ? "MAX" : (object)stringLength)})",
            };
        }
    }
}
