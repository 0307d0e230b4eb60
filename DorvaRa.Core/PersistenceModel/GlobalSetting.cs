/*
 * A row holding a string key and value, stored by SQLite with Key as its primary key.
 */
using SQLite;

namespace DorvaRa.Core.PersistenceModel
{
    public class GlobalSetting : DataEntity
    {
        public GlobalSetting()
        {
        }

        [PrimaryKey, Unique]
        public string Key { get; set; }

        public string Value { get; set; }

    }
}
