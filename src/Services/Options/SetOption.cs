/*
 * Pairs a parameter name with its value as two settable strings.
 */
namespace Telvenor.Helper.Services.Options
{
    public class SetOption
    {     
        public string paramname { get; set; }
        public string paramvalue { get; set; }
    }
}
