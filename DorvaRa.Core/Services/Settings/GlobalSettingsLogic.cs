/*
 * Loads and saves GlobalSettings as key/value GlobalSetting rows through an IDbSession connection.
 * Loading keeps only rows whose key is in GlobalSettings.Keys and passes them to the dictionary
 * constructor. Saving deletes every row, reinserts one row per setting and commits at the end.
 */
using DorvaRa.Core.DataAccess;
using System.Linq;
using DorvaRa.Core.PersistenceModel;

namespace DorvaRa.Core.Services.Settings
{
    public static class GlobalSettingsLogic
    {
        private static IQueryable<GlobalSetting> LoadGlobalSettingEntities(IDataConnection dataStorage)
        {
            var keys=GlobalSettings.Keys;

            return dataStorage.Table<GlobalSetting>().Where(s => keys.Contains(s.Key)).AsQueryable();
        }
        public static GlobalSettings LoadSettingsCore(IDbSession dbSession)
        {
            using (var dataStorage=dbSession.CreateConnection())
            {
                // Duplicate keys among the stored rows make ToDictionary throw.
                var dictionary=LoadGlobalSettingEntities(dataStorage)
                    .ToDictionary(s => s.Key, s => s.Value)
                ;
                return new GlobalSettings(dictionary);

            }
        }
        public static void SaveSettingsCore(GlobalSettings settings, IDbSession dbSession)
        {
            using (var dataStorage=dbSession.CreateConnection())
            {
                // Existing rows are captured before DeleteAll so that a not-null key given an
                // empty value is reinserted with its old value; for example, a null SiteAddress
                // keeps the previously stored address.
                var entities=LoadGlobalSettingEntities(dataStorage).ToDictionary(x => x.Key, x => x);

                // Removes every GlobalSetting row, not only those named in Keys.
                dataStorage.DeleteAll<GlobalSetting>();

                foreach (var kv in settings)
                {
                    var key=kv.Key;

                    if (!entities.TryGetValue(key, out var entity))
                        entity=new GlobalSetting { Key=key };

                    var notNullKey=GlobalSettings.NotNullKeys.Contains(kv.Key);
                    if (!notNullKey || !string.IsNullOrEmpty(kv.Value))
                        entity.Value=!string.IsNullOrEmpty(kv.Value) ? kv.Value.Trim(): kv.Value;

                    dataStorage.Insert(entity);
                }

                dataStorage.CommitChanges();
            }
        }
    }
}
