using System.ComponentModel.DataAnnotations.Schema;

namespace Telvenor.Model.General;

public interface IModelCoreBase
{
    long Id { get; set; }
}

public class ModelBase : IModelCoreBase
{
    public long Id { get; set; }
}

/// <summary>
/// A model with the audit columns that the DbDiff create script writes.
/// </summary>
public class ModelCoreBase : ModelBase
{
    public bool Silindi { get; set; }
    public long Revizyon { get; set; }
    public DateTime OlusturmaTarih { get; set; }
    public DateTime? DegisiklikTarih { get; set; }
    public long OlusturanId { get; set; }
    public long? DegistirenId { get; set; }
    public Guid Guid { get; set; } = Guid.NewGuid();
    public bool Aktif { get; set; }
    public bool Onaylandi { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public class IndexKeyAttribute : Attribute
{
    public bool IsUnique { get; set; }
}

/// <summary>
/// The caller as the services see it: ids are the token's IsletmeId, FirmaId and SubeId.
/// </summary>
public class TokenInfo
{
    public long UserId { get; set; }
    public long IsletmeKodu { get; set; }
    public long FirmaKodu { get; set; }
    public long SubeKodu { get; set; }
    public int Yil { get; set; }
    public string Source { get; set; }
    public int KullaniciTipId { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsSuperAdmin { get; set; }
}

/// <summary>
/// A token as it is cached under AuthToken:{claim}; the flags stay text as the claims carry them.
/// </summary>
public class ParsedTokenDto
{
    public long UserId { get; set; }
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
    public int Yil { get; set; }
    public string Source { get; set; }
    public string KullaniciTipId { get; set; }
    public string IsAdmin { get; set; }
    public string IsSuperAdmin { get; set; }
    public DateTime OlusturmaTarih { get; set; }
}

public class OptionCoreBase
{
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
}

[Table("TblOptions")]
public class OptionsModel : ModelBase
{
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
    public string Modul { get; set; }
    public int ParamId { get; set; }
    public string Name { get; set; }
    public string GroupName { get; set; }
    public string Summary { get; set; }
    public string ParamType { get; set; }
    public string ParamValue { get; set; }
}

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class OctaOptionInfoAttribute : Attribute
{
    public int ParamId { get; set; }
    public string GroupName { get; set; }
}

public class GeneralFilter
{
    /// <summary>
    /// A column name to the conditions on it.
    /// </summary>
    public Dictionary<string, List<FilterObject>> Filters { get; set; } = new();

    /// <summary>
    /// Text looked for inside every string column.
    /// </summary>
    public string GlobalFilter { get; set; }
}

public class FilterObject
{
    /// <summary>
    /// equal, contains, startsWith or endsWith.
    /// </summary>
    public string MatchMode { get; set; }

    /// <summary>
    /// and or or.
    /// </summary>
    public string Operator { get; set; }
    public object Value { get; set; }
}

public class RReturn<T>
{
    public int TotalRecords { get; set; }
    public IEnumerable<T> Data { get; set; }
}

public class IdDto<T>
{
    public IdDto(T id) { Id = id; }
    public T Id { get; set; }
}

public class IdDto<T1, T2>
{
    public IdDto(T1 id, T2 langId) { Id = id; LangId = langId; }
    public T1 Id { get; set; }
    public T2 LangId { get; set; }
}

public class LangIdDto<T>
{
    public LangIdDto(T langId) { LangId = langId; }
    public T LangId { get; set; }
}

public class SSOKullanici
{
    public Guid Guid { get; set; }
    public string Password { get; set; }
}

public class VwGeneralGrupKullaniciInfo
{
    public long KullaniciId { get; set; }
    public long GrupId { get; set; }
}

public class WebhookRequest
{
    public string Source { get; set; }
}
