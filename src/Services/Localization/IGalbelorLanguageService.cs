/*
 * Contract for looking up a culture's localized text by its numeric code.
 */
namespace Telvenor.Helper.Services.Localization
{
    public interface IGalbelorLanguageService
    {
        public string GetValueFromCode(string culture, int errorCode);
    }
}
