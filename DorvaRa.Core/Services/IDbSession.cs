/*
 * Factory for connections; each one returned is IDisposable and belongs to the caller to dispose.
 */
using DorvaRa.Core.DataAccess;

namespace DorvaRa.Core.Services
{
    public interface IDbSession
    {
        IDataConnection CreateConnection();
    }
}
