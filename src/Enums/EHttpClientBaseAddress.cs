/*
 * Its member's ToString names the HttpClient registered with the gateway base address.
 */
namespace Telvenor.Helper.Enums
{
    public enum EHttpClientBaseAddress
    {
        Gateway
    }
}
