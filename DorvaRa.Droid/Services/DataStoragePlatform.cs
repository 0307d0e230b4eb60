/*
 * Supplies the folder that holds the database, resolving the platform's application-data special
 * folder on first read and caching it.
 */
using System;
using DorvaRa.Core.DataAccess;

namespace DorvaRa.Droid.Services
{
    public class DataStoragePlatform : IDataStoragePlatform
    {
        #region Fields

        private string dbPath;

        #endregion

        #region Properties

        public string DbPath
        {
            get
            {
                // An empty result is not cached, so it is looked up again on the next read.
                if (string.IsNullOrEmpty(dbPath))
                {
                    dbPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }

                return dbPath;
            }
        }

        #endregion
    }
}
