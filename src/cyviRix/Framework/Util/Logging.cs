using log4net;

namespace cyviRix.Framework.Util
{
    /// <summary>
    /// The product's log, written through log4net.
    /// </summary>
    public static class Logging
    {
        public static ILog GetLogger(string name)
        {
            return LogManager.GetLogger(typeof(Logging).Assembly, name);
        }

        public static void LogMessage(ILog logger, string message)
        {
            logger.Info(message);
        }
    }
}
