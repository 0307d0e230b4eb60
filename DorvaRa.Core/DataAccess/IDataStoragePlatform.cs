/*
 * Exposes the database path that a platform implementation supplies to data access.
 */
namespace DorvaRa.Core.DataAccess
{
    public interface IDataStoragePlatform
    {
        string DbPath { get; }
    }
}
