/*
 * Describes one column. GetTable fills it from a property's attributes; GetDbTable fills only Name
 * and PropType, from INFORMATION_SCHEMA.
 */
namespace Telvenor.Helper.DbDiff.Models
{
    public class TelvenorColumn
    {
        public string Name { get; set; }
        public string PropType { get; set; }
        public bool Required { get; set; }

        public int StringLength { get; set; }
        public bool Key { get; set; }
        public string ForeignKey { get; set; }
        public bool Unique { get; set; }
        public object Default { get; set; }
    }
}
