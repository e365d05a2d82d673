namespace cyviRix.Framework.Context
{
    /// <summary>
    /// The runtime of a PRM client program; null (the default) when the code runs on the server.
    /// </summary>
    public class ClientRuntimeContext
    {
        public static ClientRuntimeContext CurrentRuntimeContext { get; set; }
    }
}
