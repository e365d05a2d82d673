using cyviRix.Framework.Context;
using Neo.Core;

namespace cyviRix.Framework.NeoWrapper
{
    /// <summary>
    /// Opens the object context a client uses by default on its server's database.
    /// </summary>
    public static class ObjectContextFactory
    {
        public static ObjectContext CreateDefaultObjectContext(PRMServerContext serverContext, ObjectContext parent = null)
        {
            return serverContext.PrmDatabase.GetObjectContext("Default", true, parent);
        }
    }
}
