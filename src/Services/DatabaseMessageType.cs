/*
 * Insert, Update and Delete take the values 0, 1 and 2, while TSql is fixed at 9.
 */
namespace Telvenor.Helper.Services
{
    public enum DatabaseMessageType
    {
        Insert,
        Update,
        Delete,
        TSql = 9
    }
}
