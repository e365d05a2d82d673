/*
 * Sends a synchronous request to a channel by forwarding straight to CorepointUtil with the
 * database from the server context. The reply text is returned unchanged; the second method adds a
 * timeout in milliseconds that is passed through as given.
 */
using cyviRix.Framework.Context;

namespace cyviRix.FrameworkBO.Util
{
    /// <summary>
    /// Sends to the integration engine directly from the server.
    /// </summary>
    public class CorepointDirectClientUtil : ICorepointClientUtil
    {
        public string SendSyncCorepointMessage(PRMServerContext serverContext, string channel, string requestXml)
        {
            return CorepointUtil.CallCorepointSync(serverContext.PrmDatabase, channel, requestXml);
        }

        public string SendSyncCorepointMessageWithTimeout(PRMServerContext serverContext, string channel, string requestXml, int timeoutMilliseconds)
        {
            return CorepointUtil.CallCorepointSyncWithTimeout(serverContext.PrmDatabase, channel, requestXml, timeoutMilliseconds);
        }
    }
}
