using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Context
{
    /// <summary>
    /// The server-side context of a PRM session: the database it works on. The session
    /// name and client flag are accepted for the callers that pass them. The host sets Current.
    /// </summary>
    public class PRMServerContext
    {
        public PRMServerContext(string sessionName, int port, string server, string database, bool isClient)
        {
            PrmDatabase = new DBContext(server, database, port);
        }

        public static PRMServerContext Current { get; set; }

        public IDBContext PrmDatabase { get; private set; }
    }
}
