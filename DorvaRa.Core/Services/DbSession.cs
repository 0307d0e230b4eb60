/*
 * Builds the database file path once and runs a one-off connection opened with the extra true
 * flag. After that, it hands out a fresh connection on each call, which the caller disposes.
 */
using DorvaRa.Core.DataAccess;
using System.IO;

namespace DorvaRa.Core.Services
{
    public class DbSession : IDbSession
    {
        private readonly string dbPath;

        public DbSession(IDataStoragePlatform dataStoragePlatform)
        {
            this.dbPath = Path.Combine(dataStoragePlatform.DbPath, ApplSettings.DbFilename);
            UpdateSchema();
        }

        private void UpdateSchema()
        {
            using (var db = new DataConnection(dbPath, true))
            {
            }
        }

        public IDataConnection CreateConnection()
        {
            return new DataConnection(dbPath);
        }
    }
}
