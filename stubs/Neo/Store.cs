// Stand-in for the Neo object-relational mapper and the product's SQL Server database: the database itself,
// one in-memory store per (server, database), shared by every ObjectContext opened on it in the process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Neo.Core
{
    internal class Store
    {
        private static readonly Dictionary<string, Store> stores = new Dictionary<string, Store>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, Dictionary<Guid, Dictionary<string, object>>> tables =
            new Dictionary<string, Dictionary<Guid, Dictionary<string, object>>>();

        public static Store Open(string server, string database)
        {
            lock (stores)
            {
                string name = server + "/" + database;
                Store store;
                if (!stores.TryGetValue(name, out store))
                {
                    store = new Store();
                    stores[name] = store;
                }
                return store;
            }
        }

        /// <summary>Copies of the rows of a table, so that no caller shares the stored values.</summary>
        public List<Dictionary<string, object>> Rows(string table)
        {
            lock (tables)
            {
                Dictionary<Guid, Dictionary<string, object>> rows;
                if (!tables.TryGetValue(table, out rows))
                {
                    return new List<Dictionary<string, object>>();
                }
                return rows.Values.Select(r => new Dictionary<string, object>(r, StringComparer.OrdinalIgnoreCase)).ToList();
            }
        }

        public Dictionary<string, object> Row(string table, Guid key)
        {
            lock (tables)
            {
                Dictionary<Guid, Dictionary<string, object>> rows;
                Dictionary<string, object> row;
                if (tables.TryGetValue(table, out rows) && rows.TryGetValue(key, out row))
                {
                    return new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
                }
                return null;
            }
        }

        public void Write(string table, Guid key, Dictionary<string, object> values)
        {
            lock (tables)
            {
                Dictionary<Guid, Dictionary<string, object>> rows;
                if (!tables.TryGetValue(table, out rows))
                {
                    rows = new Dictionary<Guid, Dictionary<string, object>>();
                    tables[table] = rows;
                }
                if (values == null)
                {
                    rows.Remove(key);
                }
                else
                {
                    rows[key] = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
    }
}
