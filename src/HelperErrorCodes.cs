/*
 * Holds integer error codes. SERVIS_EKLENMEMIS and MongoBaglantiSaglanamadi both have the value
 * 10.
 */
namespace Telvenor.Helper;

public static class HelperErrorCodes
{
	public const int JWT_CONFIG_NOTFOUND = 9;
	public const int SERVIS_EKLENMEMIS = 10;
	public const int MongoBaglantiSaglanamadi = 10;
}
