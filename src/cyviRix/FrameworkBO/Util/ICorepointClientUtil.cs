using cyviRix.Framework.Context;

namespace cyviRix.FrameworkBO.Util
{
    /// <summary>
    /// A synchronous message to the integration engine on a channel. The answer is the reply text,
    /// or null when no reply came.
    /// </summary>
    public interface ICorepointClientUtil
    {
        string SendSyncCorepointMessage(PRMServerContext serverContext, string channel, string requestXml);

        string SendSyncCorepointMessageWithTimeout(PRMServerContext serverContext, string channel, string requestXml, int timeoutMilliseconds);
    }
}
