/*
 * Abstracts one disposable database connection over sqlite-net: TableQuery access, keyed lookup,
 * insert, update and delete, plus commit and rollback of pending changes.
 */
using System;
using SQLite;

namespace DorvaRa.Core.DataAccess
{
    public interface IDataConnection: IDisposable
    {
        bool IsConnected();
        void CommitChanges();
        void RollbackChanges();
        TableQuery<T> Table<T>() where T : new();
        T GetObjectByKey<T>(Object id) where T : new();
        void Update(object entity);
        int Delete<T>(object primaryKey);
        int DeleteAll<T>();
        int Insert(Object obj);
    }
}
