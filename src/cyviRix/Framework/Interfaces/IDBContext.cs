using Neo.Core;

namespace cyviRix.Framework.Interfaces
{
    /// <summary>
    /// A PRM database: where it is, and the object contexts opened on it.
    /// </summary>
    public interface IDBContext
    {
        string Server { get; }

        string Database { get; }

        int Port { get; }

        /// <summary>
        /// Opens a new object context on the database. The name labels the context; the other two
        /// arguments are accepted for the callers that pass them.
        /// </summary>
        ObjectContext GetObjectContext(string name, bool readWrite = true, object parent = null);
    }
}
