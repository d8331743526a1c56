/*
 * Runs SQL Server commands through Dapper, opening a new SqlConnection for each call and taking
 * table and column names from the model type by reflection. Listing, counting, first-row, update
 * and delete calls build their WHERE with the nested Sorgu. Sorgu turns a filter object, or a
 * GeneralFilter plus a token's scope, into conditions whose values sit in numbered parameters.
 * Inserts and updates bind the item itself as the parameter object. A token passed to a call
 * stamps or narrows by the IsletmeId, FirmaId and SubeId scope; the one kept by SetToken only
 * stamps the user on audit columns.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Telvenor.Data.MsSQL;
using Telvenor.Model.General;

namespace Telvenor.Data;

/// <summary>
/// SQL Server access by model type: the table is the [Table] name, else the class name; Id is the
/// identity key. Every value goes in as a parameter.
/// </summary>
public class TSqlContext
{
    private readonly string connectionString;
    private readonly ConnectionType connectionType;
    private TokenInfo token;

    /// <summary>
    /// Reads the connection string named MSSQLConnection. The string-only constructor below fixes
    /// the type to MsSql, so this path needs no UseSql().
    /// </summary>
    public TSqlContext(IConfiguration configuration) : this(configuration.GetConnectionString("MSSQLConnection")) { }

    public TSqlContext(DbContext dbContext) : this(dbContext.Database.GetConnectionString()) { }

    public TSqlContext(string connectionString) : this(connectionString, ConnectionType.MsSql) { }

    public TSqlContext(string connectionString, ConnectionType connectionType)
    {
        this.connectionString = connectionString;
        // Default is resolved once, here, from CommandHelperExtention.Default. If UseSql() ran
        // before this instance was built, it becomes MsSql. Otherwise it stays Default and every
        // GetNewConnection throws, even if UseSql() is called later.
        this.connectionType = connectionType == ConnectionType.Default ? CommandHelperExtention.Default : connectionType;
    }

    /// <summary>
    /// Each access gives a new, closed connection; Dapper opens it for the command and the caller's
    /// using disposes it. Any type but Default, MicrosoftSqlServer included, yields a
    /// SqlConnection.
    /// </summary>
    public SqlConnection GetNewConnection => connectionType != ConnectionType.Default
        ? new SqlConnection(connectionString)
        : throw new NotSupportedException("ConnectionType.Default için önce CommandHelperExtention.UseSql() çağrılmalı");

    /// <summary>
    /// Kept for all later AddAsync and UpdateAsync calls, where only its UserId is used. It never
    /// adds scope conditions to a WHERE.
    /// </summary>
    public void SetToken(TokenInfo tokenInfo)
    {
        token = tokenInfo;
    }

    public async Task<IEnumerable<T>> QueryAsync<T>(string sql, object param = null)
    {
        using var connection = GetNewConnection;
        return await connection.QueryAsync<T>(sql, param);
    }

    public async Task<long> ExecuteAsync(string sql, object param = null)
    {
        using var connection = GetNewConnection;
        return await connection.ExecuteAsync(sql, param);
    }

    public async Task<long> AddAsync<T>(T item, TokenInfo tokenInfo)
    {
        KapsamYaz(item, tokenInfo);
        return await AddAsync(item);
    }

    public async Task<long> AddAsync<T>(T item, bool includeId = false)
    {
        DenetimYaz(item, "OlusturanId", "OlusturmaTarih");
        using var connection = GetNewConnection;
        // The INSERT and SCOPE_IDENTITY() run as one batch on one connection, so the identity read
        // is the one this INSERT made. With the item as the parameter object, @Adi binds to its
        // Adi property.
        var id = await connection.ExecuteScalarAsync<long?>(DatabaseCommandHelper.TakeInsertCommand(item, includeId) + ";\nSELECT CAST(SCOPE_IDENTITY() AS bigint)", item);
        // SCOPE_IDENTITY() is NULL when the table has no identity, so the item's own Id is
        // returned instead. A model without Id gives 0, since Convert.ToInt64(null) is 0.
        return id ?? Convert.ToInt64(item.GetType().GetProperty("Id")?.GetValue(item));
    }

    public Task<long> UpdateAsync<T>(T item) => UpdateAsync(item, null);

    public async Task<long> UpdateAsync<T>(T item, TokenInfo tokenInfo)
    {
        KapsamYaz(item, tokenInfo);
        DenetimYaz(item, "DegistirenId", "DegisiklikTarih");
        var type = item.GetType();
        var sorgu = new Sorgu(type, new { Id = type.GetProperty("Id")?.GetValue(item) }, tokenInfo);
        sorgu.Parametreler.AddDynamicParams(item);
        // Id and the creation audit columns stay out of SET, so an update keeps them. Every other
        // mapped column is written, null values included.
        var kolonlar = DatabaseCommandHelper.Columns(type).Select(p => p.Name).Where(n => n is not ("Id" or "OlusturanId" or "OlusturmaTarih"));
        // For Urun with a token this gives UPDATE [TblUrun] SET [Adi] = @Adi, [Fiyat] = @Fiyat, …
        // WHERE [Id] = @p0 AND [IsletmeId] = @p1 AND [FirmaId] = @p2 AND [SubeId] = @p3. The SET
        // scope equals the WHERE scope because KapsamYaz wrote it first. The result is 0 rows when
        // the id lies outside the scope.
        return await ExecuteAsync($"UPDATE [{sorgu.Tablo}] SET {string.Join(", ", kolonlar.Select(k => $"[{k}] = @{k}"))}{sorgu.Where}", sorgu.Parametreler);
    }

    public Task<long> DeleteAsync<T>(long id) => DeleteAsync<T>(id, null);

    public Task<long> DeleteAsync<T>(long id, TokenInfo tokenInfo) => Sil(typeof(T), id, tokenInfo);

    /// <summary>
    /// Passes no token, so unlike DeleteAsync with a token no scope condition is added.
    /// </summary>
    public Task<long> RemoveAsync<T>(T entity) => Sil(entity.GetType(), entity.GetType().GetProperty("Id")?.GetValue(entity), null);

    private async Task<long> Sil(Type model, object id, TokenInfo tokenInfo)
    {
        var sorgu = new Sorgu(model, new { Id = id }, tokenInfo);
        return await ExecuteAsync($"DELETE FROM [{sorgu.Tablo}]{sorgu.Where}", sorgu.Parametreler);
    }

    public Task<IEnumerable<T>> Listele<T>() => Oku<T>(new Sorgu(typeof(T), null, null));

    /// <summary>
    /// The runtime type decides: a GeneralFilter passed as object still takes Sorgu's GeneralFilter
    /// path.
    /// </summary>
    public Task<IEnumerable<T>> Listele<T>(object filter) => Oku<T>(new Sorgu(typeof(T), filter, null));

    public Task<IEnumerable<T>> Listele<T>(TokenInfo tokenInfo) => Oku<T>(new Sorgu(typeof(T), null, tokenInfo));

    /// <summary>
    /// With tokenFilter true only the rows inside the token's IsletmeId, FirmaId and SubeId.
    /// </summary>
    public Task<IEnumerable<T>> Listele<T>(object filter, TokenInfo tokenInfo, bool tokenFilter) => Oku<T>(new Sorgu(typeof(T), filter, tokenFilter ? tokenInfo : null));

    public Task<IEnumerable<T>> Listele<T>(GeneralFilter filter, TokenInfo tokenInfo = null) => Oku<T>(new Sorgu(typeof(T), filter, tokenInfo));

    public async Task<long> RowCountAsync<T>(GeneralFilter filter, TokenInfo tokenInfo = null)
    {
        var sorgu = new Sorgu(typeof(T), filter, tokenInfo);
        using var connection = GetNewConnection;
        return await connection.ExecuteScalarAsync<long>($"SELECT COUNT_BIG(*) FROM [{sorgu.Tablo}]{sorgu.Where}", sorgu.Parametreler);
    }

    public async Task<T> FirstAsync<T>(object filter, TokenInfo tokenInfo = null)
    {
        var sorgu = new Sorgu(typeof(T), filter, tokenInfo);
        using var connection = GetNewConnection;
        return await connection.QueryFirstOrDefaultAsync<T>($"SELECT TOP 1 * FROM [{sorgu.Tablo}]{sorgu.Where}", sorgu.Parametreler);
    }

    private async Task<IEnumerable<T>> Oku<T>(Sorgu sorgu)
    {
        return await QueryAsync<T>($"SELECT * FROM [{sorgu.Tablo}]{sorgu.Where}", sorgu.Parametreler);
    }

    private static void KapsamYaz(object item, TokenInfo tokenInfo)
    {
        if (tokenInfo == null) return;
        foreach (var (kolon, deger) in Kapsam(tokenInfo)) Yaz(item, kolon, deger);
    }

    /// <summary>
    /// The token's scope as the tables name it.
    /// </summary>
    private static (string Kolon, long Deger)[] Kapsam(TokenInfo tokenInfo) =>
        [("IsletmeId", tokenInfo.IsletmeKodu), ("FirmaId", tokenInfo.FirmaKodu), ("SubeId", tokenInfo.SubeKodu)];

    private void DenetimYaz(object item, string kullaniciKolonu, string tarihKolonu)
    {
        if (token != null) Yaz(item, kullaniciKolonu, token.UserId);
        Yaz(item, tarihKolonu, DateTime.Now);
    }

    private static void Yaz(object item, string kolon, object deger)
    {
        item.GetType().GetProperty(kolon)?.SetValue(item, deger);
    }

    /// <summary>
    /// The WHERE of a read: equality on a filter object's properties, or a GeneralFilter's
    /// conditions on the model's own columns, then the token's scope where the table has it.
    /// </summary>
    public sealed class Sorgu
    {
        private readonly List<string> kosullar = new();
        private int sayac;

        public Sorgu(Type model, object filter, TokenInfo tokenInfo)
        {
            Tablo = DatabaseCommandHelper.TableName(model);
            var kolonlar = DatabaseCommandHelper.Columns(model);
            if (filter is GeneralFilter genel)
            {
                foreach (var (ad, filtreler) in genel.Filters ?? new())
                {
                    // Keys match the model's properties ignoring case, and SQL uses the property's
                    // own name. Unknown keys are dropped, and request text never becomes a column
                    // name.
                    var kolon = kolonlar.FirstOrDefault(k => string.Equals(k.Name, ad, StringComparison.OrdinalIgnoreCase));
                    if (kolon == null || filtreler == null) continue;
                    string kosul = null;
                    foreach (var filtre in filtreler.Where(f => Duz(f.Value) != null))
                    {
                        var yeni = Kosul(kolon.Name, filtre.MatchMode, Duz(filtre.Value));
                        // Each filter after the first joins the text so far by its own Operator:
                        // or gives OR, anything else AND; the first filter's Operator is never
                        // read. Nothing is grouped inside, so [a, or b, and c] yields a OR b AND
                        // c, where SQL applies AND first.
                        kosul = kosul == null ? yeni : $"{kosul} {(string.Equals(filtre.Operator, "or", StringComparison.OrdinalIgnoreCase) ? "OR" : "AND")} {yeni}";
                    }
                    // Each column's conditions are parenthesized so its ORs stay inside when Where
                    // joins the groups with AND. Example: Adi contains ka, or startsWith x gives
                    // ([Adi] LIKE '%' + @p0 + '%' OR [Adi] LIKE @p1 + '%').
                    if (kosul != null) kosullar.Add($"({kosul})");
                }
                var metinKolonlari = kolonlar.Where(k => k.PropertyType == typeof(string)).ToList();
                if (!string.IsNullOrEmpty(genel.GlobalFilter) && metinKolonlari.Any())
                {
                    var p = Parametre(genel.GlobalFilter);
                    kosullar.Add($"({string.Join(" OR ", metinKolonlari.Select(k => $"[{k.Name}] LIKE '%' + {p} + '%'"))})");
                }
            }
            else if (filter != null)
            {
                foreach (var ozellik in filter.GetType().GetProperties())
                    kosullar.Add(Kosul(ozellik.Name, "equal", ozellik.GetValue(filter)));
            }
            if (tokenInfo != null)
            {
                // Scope is added only for scope columns the model has, so a model without them is
                // not narrowed by the token.
                foreach (var (kolon, deger) in Kapsam(tokenInfo).Where(k => kolonlar.Any(c => c.Name == k.Kolon)))
                    kosullar.Add(Kosul(kolon, "equal", deger));
            }
        }

        public string Tablo { get; }
        public DynamicParameters Parametreler { get; } = new();
        public string Where => kosullar.Count == 0 ? "" : " WHERE " + string.Join(" AND ", kosullar);

        private string Kosul(string kolon, string matchMode, object deger)
        {
            if (deger == null) return $"[{kolon}] IS NULL";
            var p = Parametre(deger);
            // The mode is compared ignoring case, and null or an unknown mode means equality. The
            // pattern is built in SQL around the parameter, so % or _ inside the value still act
            // as wildcards.
            return matchMode?.ToLowerInvariant() switch
            {
                "contains" => $"[{kolon}] LIKE '%' + {p} + '%'",
                "startswith" => $"[{kolon}] LIKE {p} + '%'",
                "endswith" => $"[{kolon}] LIKE '%' + {p}",
                _ => $"[{kolon}] = {p}"
            };
        }

        private string Parametre(object deger)
        {
            // Names count up per Sorgu instance (@p0, @p1, …), so each condition in one statement
            // gets its own name in the order added.
            var ad = "@p" + sayac++;
            Parametreler.Add(ad, deger);
            return ad;
        }

        /// <summary>
        /// A value read from a request body arrives as a JsonElement; its plain value goes to SQL.
        /// </summary>
        private static object Duz(object deger) => deger is not JsonElement e ? deger : e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt64(out var l) ? (object)l : e.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => e.GetRawText()
        };
    }
}
