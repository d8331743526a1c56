/*
 * Unit tests for the helper library that need no external servers: hashing and password
 * protection, typed exceptions, converting option objects to records and back, table metadata and
 * view scripts from model types, building INSERT and WHERE SQL from filters, loading localisation
 * files, and binding data-source query parameters. Deneme serves as a sample table model and
 * VwDeneme as a sample view; several tests share Deneme's attributes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Example.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using Telvenor.Data;
using Telvenor.Exceptions;
using Telvenor.Helper.DbDiff;
using Telvenor.Helper.DevExpress;
using Telvenor.Helper.Documentation;
using Telvenor.Helper.Options;
using Telvenor.Helper.Security;
using Telvenor.Helper.Services.Localization;
using Telvenor.Model.General;

namespace Telvenor.Helper.Tests;

/// <summary>
/// The Table attribute supplies the table name; without it GetTable throws TableAttributeYok, as
/// the TokenInfo case below shows.
/// </summary>
[Table("TblDeneme")]
public class Deneme : ModelCoreBase
{
    /// <summary>
    /// Required makes the column non-nullable, and StringLength(50) becomes varchar(50) in the
    /// generated SQL type.
    /// </summary>
    [Required, StringLength(50)]
    public string Adi { get; set; }
    public long? UstId { get; set; }
    public decimal Tutar { get; set; }
    /// <summary>
    /// NotMapped keeps Gecici out of both the column list and the INSERT command.
    /// </summary>
    [NotMapped]
    public string Gecici { get; set; }
}

public class SecurityTests
{
    [Fact]
    public void HasherWrapsTheTextInPrefixAndSuffix()
    {
        // The expected value hashes prefix + text + suffix ("ön" + "metin" + "son") as UTF-8 and
        // writes the result as lowercase hex, so Hasher must use the same byte encoding and letter
        // case.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("önmetinson"))), new Hasher("ön", "son").SHA256("metin"));
        Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", new Hasher().SHA1("abc"));
    }

    [Fact]
    public async Task PasswordRoundTripAndWrongPassword()
    {
        var kullanici = await new SSOKullanici { Guid = Guid.NewGuid(), Password = "Gizli1" }.ProtextPass();
        Assert.NotEqual("Gizli1", kullanici.Password);
        var kayitli = kullanici.Password;
        Assert.True(await kullanici.CheckPass("Gizli1"));
        // CheckPass must verify without rewriting the stored hash.
        Assert.Equal(kayitli, kullanici.Password);
        Assert.False(await kullanici.CheckPass("Yanlis"));

        var sifreli = await "parola".CryptPassword();
        Assert.True(await sifreli.CheckPassword("parola"));
        Assert.False(await sifreli.CheckPassword("baska"));
        // Input that is not in the stored format must yield false rather than throw.
        Assert.False(await "bozuk-veri".CheckPassword("parola"));
    }

    [Fact]
    public async Task CryptoRoundTrips()
    {
        Assert.Equal("merhaba", Crypto.AESSifreliVeriyiCoz(Crypto.AESVeriSifrele("merhaba", "0123456789abcdef"), "0123456789abcdef"));
        Assert.Equal("merhaba", Crypto.Decrypt(Crypto.Encrypt("merhaba", "anahtar"), "anahtar"));

        var kullanici = new SSOKullanici { Guid = Guid.NewGuid() };
        var sifreli = await kullanici.DoubleEncrypt("Parola1");
        // Kontrol needs the same user whose Guid was used in DoubleEncrypt to accept the password.
        Assert.True(await kullanici.Kontrol("Parola1", sifreli));
        Assert.False(await kullanici.Kontrol("Parola2", sifreli));
    }
}

public class ExceptionTests
{
    [Fact]
    public void StatusAndNameComeFromTheConstantsExceptionInfo()
    {
        // The error code's enum member decides the HTTP status and numeric code, and its name
        // becomes the message.
        var hata = new TelvenorException<HelperHataKods>(HelperHataKods.TableAttributeYok).HttpTelvenorHata;
        Assert.Equal(HttpStatusCode.NotAcceptable, hata.StatusCode);
        Assert.Equal(3007, hata.HataKod);
        Assert.Equal("TableAttributeYok", hata.Message);
        Assert.Equal(HttpStatusCode.Unauthorized, new TelvenorException<HelperHataKods>(HelperHataKods.Unauthorized).HttpTelvenorHata.StatusCode);
    }
}

public class OptionHelpersTests
{
    [Fact]
    public async Task OptionObjectToRecordsAndBack()
    {
        // Using Turkish culture (comma as the decimal separator) checks that 0.18 survives the
        // trip to string and back unchanged.
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
        var kayitlar = await new OrnekOptions { IsletmeId = 1, FirmaId = 2, SubeId = 3, SayfaBoyutu = 40, KdvOrani = 0.18 }.ToOptionModel();

        var sayfa = kayitlar.Single(k => k.Name == "SayfaBoyutu");
        // Modul takes the options class's namespace. ParamId, GroupName and the type name come
        // from each property's metadata, and the value is stored as text.
        Assert.Equal(("Example.Models", 1, "Liste", "Int32", "40"), (sayfa.Modul, sayfa.ParamId, sayfa.GroupName, sayfa.ParamType, sayfa.ParamValue));
        // Summary is read from the property's XML documentation comment.
        Assert.Equal("Bir sayfada gösterilen kayıt sayısı", sayfa.Summary);

        var geri = (await kayitlar.ToOptionCoreBase<OrnekOptions>()).Single();
        Assert.Equal((1L, 2L, 3L, 40, 0.18), (geri.IsletmeId, geri.FirmaId, geri.SubeId, geri.SayfaBoyutu, geri.KdvOrani));
    }

    [Fact]
    public async Task SetOptionValueParsesByThePropertysType()
    {
        var secenek = new OrnekOptions();
        // The string is parsed by the property's own type, so "2.5" becomes the double 2.5, and
        // the returned record carries ParamId 2.
        var kayit = await secenek.SetOptionValue("KdvOrani", "2.5");
        Assert.Equal(2.5, secenek.KdvOrani);
        Assert.Equal(2, kayit.ParamId);
        // Properties can also be found by ParamId; 1 maps to SayfaBoyutu.
        await secenek.SetOptionValue(1, "15");
        Assert.Equal(15, secenek.SayfaBoyutu);
        // IsletmeId is a scope field, not an option parameter, so setting it returns null instead
        // of a record.
        Assert.Null(await secenek.SetOptionValue("IsletmeId", "5"));

        // "2.5" cannot be parsed into the int SayfaBoyutu, so the call throws
        // ValueParamTypeFarkli.
        var hata = await Assert.ThrowsAsync<TelvenorException<HelperHataKods>>(() => secenek.SetOptionValue("SayfaBoyutu", "2.5"));
        Assert.Equal(HelperHataKods.ValueParamTypeFarkli, hata.HttpTelvenorHata.HataKod);
    }

    [Fact]
    public async Task RecordsFromAnotherModuleAreRefused()
    {
        // The record's Modul differs from OrnekOptions' namespace, so converting it must fail with
        // FarklıModullerdenSecim.
        var kayitlar = new Collection<OptionsModel> { new() { Modul = "Baska.Modul", Name = "SayfaBoyutu", ParamValue = "1" } };
        var hata = await Assert.ThrowsAsync<TelvenorException<HelperHataKods>>(() => kayitlar.ToOptionCoreBase<OrnekOptions>());
        Assert.Equal(HelperHataKods.FarklıModullerdenSecim, hata.HttpTelvenorHata.HataKod);
    }

    [Fact]
    public void GetSummaryIsEmptyWithoutDocumentation()
    {
        Assert.Equal("Fiyatlara eklenen KDV oranı", typeof(OrnekOptions).GetProperty("KdvOrani")!.GetSummary());
        // Adi has no XML documentation, so the result is an empty string rather than null.
        Assert.Equal(string.Empty, typeof(Deneme).GetProperty("Adi")!.GetSummary());
    }
}

[Table("VwDeneme")]
public class VwDeneme
{
    /// <summary>
    /// DbDiff turns this text into a "create or alter view" script under the Table name.
    /// </summary>
    public string CreateAlterSql { get; set; } = "SELECT 1 AS Bir";
}

public class DbDiffTests
{
    [Fact]
    public async Task AViewGetsItsOwnCreateOrAlterScript()
    {
        Assert.Equal("create or alter view VwDeneme as SELECT 1 AS Bir", await new DbDiffManager("").DbDiff(typeof(VwDeneme)));
    }

    [Fact]
    public void GetTableReadsTheModelsOwnColumns()
    {
        var tablo = DbDiffManager.GetTable(typeof(Deneme));
        Assert.Equal("TblDeneme", tablo.TableName);
        // Columns inherited from ModelCoreBase are reported through this flag and left out of
        // Columns, so the list starts with Adi.
        Assert.True(tablo.IsModelCoreBase);
        Assert.Equal(new[] { "Adi", "UstId", "Tutar" }, tablo.Columns.Select(c => c.Name));
        // StringLength 50 gives varchar(50), the nullable long gives bigint, and decimal maps to
        // itself.
        Assert.Equal(new[] { "varchar(50)", "bigint", "decimal" }, tablo.Columns.Select(c => DbDiffManager.LocalToSqlProp(c.PropType, c.StringLength)));
        Assert.True(tablo.Columns[0].Required);
        Assert.False(tablo.Columns[1].Required);

        var hata = Assert.Throws<TelvenorException<HelperHataKods>>(() => DbDiffManager.GetTable(typeof(TokenInfo)));
        Assert.Equal(HelperHataKods.TableAttributeYok, hata.HttpTelvenorHata.HataKod);
    }

    [Theory]
    [InlineData("Boolean", "bit")]
    [InlineData("Int16", "smallint")]
    [InlineData("Byte", "tinyint")]
    [InlineData("Double", "real")]
    [InlineData("DateTime", "datetime2")]
    [InlineData("String", "varchar(MAX)")]
    public void LocalToSqlPropKnowsTypeNames(string tip, string sql)
    {
        // A string length of 0 means no limit, so String maps to varchar(MAX).
        Assert.Equal(sql, DbDiffManager.LocalToSqlProp(tip, 0));
    }
}

public class SqlBuildTests
{
    [Fact]
    public void TakeInsertCommandNamesMappedColumnsAndIdOnlyWhenAsked()
    {
        var sql = DatabaseCommandHelper.TakeInsertCommand(new Deneme(), false);
        // The base class's Silindi column is included in the INSERT, while Id is left out unless
        // the second argument is true.
        Assert.StartsWith("INSERT INTO [TblDeneme] ([Adi], [UstId], [Tutar], [Silindi]", sql);
        Assert.Contains("VALUES (@Adi, @UstId, @Tutar, @Silindi", sql);
        Assert.DoesNotContain("Gecici", sql);
        Assert.DoesNotContain("[Id]", sql);
        Assert.Contains("[Id]", DatabaseCommandHelper.TakeInsertCommand(new Deneme(), true));
    }

    [Fact]
    public void GeneralFilterReachesSqlOnlyThroughColumnsAndParameters()
    {
        // The key "Tutar; DROP TABLE x" matches no property, so it must not reach the SQL text at
        // all.
        var filtre = JsonSerializer.Deserialize<GeneralFilter>("""
            {"Filters": {
                "Adi": [{"MatchMode": "contains", "Operator": "and", "Value": "ka"}, {"MatchMode": "startsWith", "Operator": "or", "Value": "Z"}],
                "UstId": [{"MatchMode": "equal", "Value": 5}],
                "Tutar; DROP TABLE x": [{"MatchMode": "equal", "Value": 1}]},
             "GlobalFilter": "ara"}
            """)!;
        var sorgu = new TSqlContext.Sorgu(typeof(Deneme), filtre, new TokenInfo { IsletmeKodu = 9 });

        // Rules on one field are grouped in parentheses and joined by each later rule's Operator,
        // so the first rule's "and" is unused and the second's "or" joins the pair. Different
        // fields are joined by AND. GlobalFilter adds a contains test on Adi as @p3.
        Assert.Equal(" WHERE ([Adi] LIKE '%' + @p0 + '%' OR [Adi] LIKE @p1 + '%') AND ([UstId] = @p2) AND ([Adi] LIKE '%' + @p3 + '%')", sorgu.Where);
        // Parameters are numbered in the order they appear, and the 5 is bound as a long to match
        // UstId's type.
        Assert.Equal(new object[] { "ka", "Z", 5L, "ara" }, Enumerable.Range(0, 4).Select(i => sorgu.Parametreler.Get<object>("p" + i)).ToArray());

        var kapsamli = new TSqlContext.Sorgu(typeof(OptionsModel), new { Modul = "M" }, new TokenInfo { IsletmeKodu = 9, FirmaKodu = 8, SubeKodu = 7 });
        // For OptionsModel the token's IsletmeKodu, FirmaKodu and SubeKodu add scope conditions
        // after the filter. Deneme above gets no such clause even though IsletmeKodu is set.
        Assert.Equal(" WHERE [Modul] = @p0 AND [IsletmeId] = @p1 AND [FirmaId] = @p2 AND [SubeId] = @p3", kapsamli.Where);
    }
}

public class LanguageAndBinderTests
{
    [Fact]
    public void GalbelorLanguageServiceReadsEachCultureFile()
    {
        // The service reads files from the "Localization" folder in the working directory when it
        // is constructed, so the files must exist before "new".
        Directory.CreateDirectory("Localization");
        File.WriteAllText("Localization/zz-TEST.json", """[{"Code": 3008, "Key": "A", "Value": "Bilgi yok"}]""");
        // This file repeats Code 1, and that code then resolves to an empty string instead of
        // either value.
        File.WriteAllText("Localization/zz-BOZUK.json", """[{"Code": 1, "Value": "a"}, {"Code": 1, "Value": "b"}]""");
        try
        {
            var servis = new GalbelorLanguageService();
            Assert.Equal("Bilgi yok", servis.GetValueFromCode("zz-TEST", 3008));
            Assert.Equal(string.Empty, servis.GetValueFromCode("zz-TEST", 1));
            Assert.Equal(string.Empty, servis.GetValueFromCode("zz-BOZUK", 1));
            // A null culture returns an empty string rather than throwing.
            Assert.Equal(string.Empty, servis.GetValueFromCode(null, 3008));
        }
        finally
        {
            // Deleting the folder in finally stops the test files from affecting later tests, even
            // when an assertion fails.
            Directory.Delete("Localization", true);
        }
    }

    [Fact]
    public async Task DataSourceLoadOptionsBinderReadsTheRequestValues()
    {
        var context = new DefaultModelBindingContext
        {
            ValueProvider = new QueryStringValueProvider(BindingSource.Query, new QueryCollection(new Dictionary<string, StringValues>
            {
                ["skip"] = "20", ["take"] = "10", ["requireTotalCount"] = "true",
                ["sort"] = """[{"selector":"Adi","desc":true}]""", ["filter"] = """["Adi","contains","ka"]"""
            }), CultureInfo.InvariantCulture)
        };
        await new DataSourceLoadOptionsBinder().BindModelAsync(context);

        var secenekler = Assert.IsType<DataSourceLoadOptions>(context.Result.Model);
        Assert.Equal((20, 10, true), (secenekler.Skip, secenekler.Take, secenekler.RequireTotalCount));
        Assert.Equal(("Adi", true), (secenekler.Sort[0].Selector, secenekler.Sort[0].Desc));
        // Filter holds JSON elements, and index 1 of the filter array is the operator.
        Assert.Equal("contains", secenekler.Filter[1].GetString());
    }
}
