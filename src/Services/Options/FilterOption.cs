/*
 * Carries a module name together with IsletmeId, FirmaId and SubeId values used to scope
 * filtering.
 */
namespace Telvenor.Helper.Services.Options;

public class FilterOption
{
    public string Modul { get; set; }

    public long IsletmeId { get; set; }

    public long FirmaId { get; set; }

    public long SubeId { get; set; }
}
