using System;
using System.Linq;
using cyviRix.Framework.Context;

namespace cyviRix.Framework.Service
{
    /// <summary>
    /// Runs a task of the PRM server and waits for its result. The server runs in this process: the
    /// named public static method is called with the server's database prepended to the arguments.
    /// </summary>
    public static class SyncTaskManagerClient
    {
        public static T StartSyncTaskWithMethod<T>(PRMServerContext serverContext, Type type, string methodName, object[] args)
        {
            object[] arguments = new object[] { serverContext.PrmDatabase }.Concat(args).ToArray();
            return (T)type.GetMethod(methodName).Invoke(null, arguments);
        }
    }
}
