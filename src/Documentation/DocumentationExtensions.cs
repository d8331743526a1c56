/*
 * Reads a property's summary from the XML documentation file beside its assembly. Each assembly's
 * parsed file, or null when there is none, is cached so later lookups skip the disk.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;

namespace Telvenor.Helper.Documentation;

public static class DocumentationExtensions
{
    private static readonly ConcurrentDictionary<Assembly, XDocument?> Dosyalar = new();

    /// <summary>
    /// The property's &lt;summary&gt; text from the XML documentation file beside its assembly;
    /// empty when there is none.
    /// </summary>
    public static string GetSummary(this PropertyInfo propertyInfo)
    {
        var dokuman = Dosyalar.GetOrAdd(propertyInfo.DeclaringType!.Assembly, assembly =>
        {
            var yol = Path.ChangeExtension(assembly.Location, ".xml");
            return File.Exists(yol) ? XDocument.Load(yol) : null;
        });
        // XML doc ids join nested types with . where FullName uses +, so Ns.Outer+Inner's Prop
        // becomes P:Ns.Outer.Inner.Prop.
        var ad = $"P:{propertyInfo.DeclaringType.FullName!.Replace('+', '.')}.{propertyInfo.Name}";
        var summary = dokuman?.Descendants("member").FirstOrDefault(m => (string?)m.Attribute("name") == ad)?.Element("summary");
        // Runs of whitespace, line breaks included, become single spaces.
        return summary == null ? string.Empty : string.Join(" ", summary.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
