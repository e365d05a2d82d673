namespace cyviRix.FrameworkBO.Util
{
    /// <summary>
    /// Sends to the integration engine for a client. A client's messages go through its PRM server,
    /// which runs in this process, so they are sent as the server sends its own.
    /// </summary>
    public class CorepointClientUtil : CorepointDirectClientUtil
    {
    }
}
