/*
 * Loads localized texts from JSON files in a Localization folder under the working directory into
 * a static table, keyed first by culture and then by numeric code. Each file holds the texts for
 * one culture, and the file name without ".json" becomes that culture's key. Constructing the
 * service fills the table. A lookup rebuilds it if it has been set to null. Lookups return an
 * empty string for a null culture, an unknown culture or code, or any exception.
 */
using Microsoft.Extensions.Configuration;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace Telvenor.Helper.Services.Localization
{
    public class GalbelorLanguageService : IGalbelorLanguageService
    {
        public static Dictionary<string, Dictionary<int, string>> LanguageDataSet { get; set; }

        public GalbelorLanguageService()
        {
            // The table is static, so every new instance discards the shared data and loads it
            // again from disk.
            LanguageDataSet = new Dictionary<string, Dictionary<int, string>>();
            GenerateData();
        }

        private void GenerateData()
        {
            Console.WriteLine($"Directory.Exists {Directory.Exists("Localization")}");
            if (Directory.Exists("Localization"))
            {
                // Path.GetFileName drops the folder part, so "Localization/en-US.json" becomes
                // "en-US.json" and then the culture key "en-US".
                var fileList = Directory.GetFiles("Localization", "*.json").Select(Path.GetFileName).ToList();
                foreach (var fileName in fileList)
                {
                    GetLanguageRecords(fileName.Replace(".json", ""));
                    Console.WriteLine($"{fileName} Okundu");
                }
                Console.WriteLine($"{LanguageDataSet.Count} Dil Okundu");
            }
        }

        private void GetLanguageRecords(string culture)
        {
            try
            {
                Dictionary<int, string> codeValue = new Dictionary<int, string>();
                string filePath = Path.Combine("Localization", culture + ".json");
                string json = File.ReadAllText(filePath);
                List<LocalizedData> records = JsonSerializer.Deserialize<List<LocalizedData>>(json);
                // Dictionary.Add throws on a repeated Code, so a file that contains a duplicate
                // code is dropped as a whole by the catch below.
                records.ForEach(x => codeValue.Add(x.Code, x.Value));
                // The culture is only registered after the whole file parses; a failure leaves
                // that language out and is written out.
                LanguageDataSet.Add(culture, codeValue);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{culture} Okunamadı: {ex.Message}");
            }
        }

        public string GetValueFromCode(string culture, int errorCode)
        {
            try
            {
                // The public setter allows the table to be set to null from outside, and this
                // branch reloads it from disk in that case.
                if (LanguageDataSet == null)
                {
                    LanguageDataSet = new Dictionary<string, Dictionary<int, string>>();
                    GenerateData();
                }

                if (culture is null) { return string.Empty; }
                var localizedData = LanguageDataSet.GetValueOrDefault(culture);
                // A culture that is missing and a code that is missing both fall through to the
                // same empty result.
                if (localizedData != null && localizedData.TryGetValue(errorCode, out _))
                {
                    return localizedData[errorCode];
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each file is expected to be a JSON array of objects with Code, Key and Value properties;
        /// by default System.Text.Json matches these names case-sensitively.
        /// </summary>
        private sealed class LocalizedData
        {
            public int Code { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }
}
