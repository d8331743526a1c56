/*
 * Option holders: AlphaBuilderOptions wraps one ConfigObject, whose OptionUrls list of named URLs
 * stays null until assigned.
 */
namespace Telvenor.Helper.Middleware
{
    public class AlphaBuilderOptions
    {
        public ConfigObject ConfigObject { get; set; } = new ConfigObject();
    }

    public class ConfigObject
    {
        public IEnumerable<UrlDescriptor> OptionUrls { get; set; } = null;
    }

    public class UrlDescriptor
    {
        public string Url { get; set; }
        public string Name { get; set; }
    }
}
