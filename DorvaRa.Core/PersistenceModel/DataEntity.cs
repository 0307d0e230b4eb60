/*
 * Base class of persisted types. GetTables yields every type in this assembly whose direct base is
 * DataEntity, so deeper subclasses are left out; DataConnection creates a table for each type it
 * yields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace DorvaRa.Core.PersistenceModel
{
    public class DataEntity
    {
        public static IEnumerable<Type> GetTables()
        {
            var assembly = typeof(DataEntity).GetTypeInfo().Assembly;

            return assembly.DefinedTypes
                .Where(x => x.BaseType == typeof(DataEntity))
                .Select(x => x.AsType());
        }
    }
}
