/*
 * Two entity classes mapped to database tables by their Table attributes. AppMenu rows point at a
 * navigation entry through NavigationId and may reference another row through the nullable
 * MasterId. NavigationYetki rows attach four nullable flags to a NavigationId, keyed by the
 * nullable KullaniciId or KulGrupId.
 */
using Telvenor.Model.General;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;


namespace Telvenor.Helper.Attribute.Models
{
    [Table("TblCMSAppMenu")]
    public class AppMenu : ModelCoreBase
    {
        public long ApplicationId { get; set; }
        [DefaultValue(0)]
        public int Sira { get; set; }
        public string Name { get; set; } = null!;
        public long NavigationId { get; set; }
        public long? MasterId { get; set; }
        public string? Icon { get; set; }
        public bool YeniSekmedeAc { get; set; }
        public bool DisUrl { get; set; }
    }

    [Table("TblCMSNavYetki")]
    public class NavigationYetki : ModelBase
    {
        public long? KullaniciId { get; set; }
        public long? KulGrupId { get; set; }
        public long NavigationId { get; set; }

        public bool? Okuma { get; set; }
        public bool? Ekleme { get; set; }
        public bool? Degistirme { get; set; }
        public bool? Silme { get; set; }
    }
}
