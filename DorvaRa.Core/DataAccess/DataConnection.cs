/*
 * Wraps one sqlite-net connection for the persistence types, and can create a table for each
 * DataEntity subclass when built. Update, Delete, DeleteAll and Insert each begin a transaction if
 * none is open, so writes collect until CommitChanges or RollbackChanges. Dispose rolls back any
 * transaction still open, so uncommitted writes are lost. Table and GetObjectByKey read without
 * opening a transaction, and each public data call first runs AssertConnection.
 */
using System;
using System.Linq;
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.PersistenceModel;
using SQLite;

namespace DorvaRa.Core.DataAccess
{
    public class DataConnection : IDataConnection
    {
        private readonly SQLiteConnection connection;
        private bool disposedValue = false; // Для определения избыточных вызовов

        public DataConnection(string databasePath)
        {
            // The true argument asks sqlite-net to store DateTime values as ticks. BusyTimeout
            // then makes a call on a locked database wait up to one second before it fails.
            connection = new SQLiteConnection(databasePath, true);
            connection.BusyTimeout = TimeSpan.FromSeconds(1);
        }

        public DataConnection(string databasePath, bool createTables) : this(databasePath)
        {
            if (createTables)
            {
                CreateTables();
            }
        }

        /// <summary>
        /// disposedValue makes repeated calls do nothing. The rollback runs only on the disposing
        /// path, but the connection is disposed on either path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (connection.IsInTransaction)
                        connection.Rollback();
                }

                connection.Dispose();
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #region Private Methods

        private void CreateTables()
        {
            foreach (var type in DataEntity.GetTables())
            {
                connection.CreateTable(type);
            }
        }

        private void AssertConnection()
        {
            if (!IsConnected())
                throw new NoDbConnectException();
        }

        #endregion


        #region IDataConnection Members

        /// <summary>
        /// Only checks that the connection field is non-null.
        /// </summary>
        public bool IsConnected()
        {
            return (connection != null);
        }

        public void CommitChanges()
        {
            AssertConnection();
            connection.Commit();
        }

        public void RollbackChanges()
        {
            AssertConnection();
            connection.Rollback();
        }
        

        public SQLite.TableQuery<T> Table<T>() where T : new()
        {
            AssertConnection();
            return connection.Table<T>();
        }

        /// <summary>
        /// Builds the primary-key SELECT from the table mapping of T and returns the first row, or
        /// default(T) when no row matches.
        /// </summary>
        public T GetObjectByKey<T>(object id) where T : new()
        {
            AssertConnection();
            TableMapping mapping = connection.GetMapping(typeof(T));
            return connection.Query<T>(mapping.GetByPrimaryKeySql, id).FirstOrDefault();
        }

        /// <summary>
        /// Writes join the open transaction or start one, so nothing is saved until CommitChanges.
        /// </summary>
        public void Update(object entity)
        {
            AssertConnection();

            if (!connection.IsInTransaction)
                connection.BeginTransaction();
            
            connection.Update(entity);
        }


        public int Delete<T>(object primaryKey)
        {
            AssertConnection();
            if (!connection.IsInTransaction)
                connection.BeginTransaction();

            return connection.Delete<T>(primaryKey);
        }
        public int DeleteAll<T>()
        {
            AssertConnection();
            if (!connection.IsInTransaction)
                connection.BeginTransaction();

            return connection.DeleteAll<T>();
        }
        public int Insert(object obj)
        {
            AssertConnection();
            if (!connection.IsInTransaction)
                connection.BeginTransaction();
            return connection.Insert(obj);
        }
        #endregion
    }
}
