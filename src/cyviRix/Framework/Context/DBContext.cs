using cyviRix.Framework.Interfaces;
using Neo.Core;

namespace cyviRix.Framework.Context
{
    /// <summary>
    /// A PRM database named by its server and database.
    /// </summary>
    public class DBContext : IDBContext
    {
        /// <summary>
        /// SQL Server's default port, for a database named without one.
        /// </summary>
        public const int DefaultPort = 1433;

        public DBContext(string server, string database) : this(server, database, DefaultPort)
        {
        }

        public DBContext(string server, string database, int port)
        {
            Server = server;
            Database = database;
            Port = port;
        }

        public string Server { get; private set; }

        public string Database { get; private set; }

        public int Port { get; private set; }

        public ObjectContext GetObjectContext(string name, bool readWrite = true, object parent = null)
        {
            return new ObjectContext(Server, Database);
        }
    }
}
