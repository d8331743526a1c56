/*
 * Example data types: a bare EF Core context, the product table model, and an options class whose
 * properties carry option ids and groups.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Telvenor.Model.General;

namespace Example.Models;

public class OrnekDbContext : DbContext
{
    public OrnekDbContext(DbContextOptions<OrnekDbContext> options) : base(options) { }
}

[Table("TblUrun")]
public class Urun : ModelCoreBase
{
    /// <summary>
    /// These names match the token scope columns, so TSqlContext stamps and filters them when given
    /// a token.
    /// </summary>
    public long IsletmeId { get; set; }
    public long FirmaId { get; set; }
    public long SubeId { get; set; }
    public string Adi { get; set; }
    public decimal Fiyat { get; set; }
}

public class OrnekOptions : OptionCoreBase
{
    /// <summary>
    /// Bir sayfada gösterilen kayıt sayısı
    /// </summary>
    [OctaOptionInfo(ParamId = 1, GroupName = "Liste")]
    public int SayfaBoyutu { get; set; } = 20;

    /// <summary>
    /// Fiyatlara eklenen KDV oranı
    /// </summary>
    [OctaOptionInfo(ParamId = 2, GroupName = "Fiyat")]
    public double KdvOrani { get; set; }
}
