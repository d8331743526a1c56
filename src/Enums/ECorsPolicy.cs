/*
 * Its member's ToString serves as the registered and applied CORS policy name.
 */
namespace Telvenor.Helper.Enums
{
    public enum ECorsPolicy
    {
        MaxyGlobalCorsPolicy,
    }
}
