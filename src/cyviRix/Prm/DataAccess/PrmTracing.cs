using System.Diagnostics;

namespace cyviRix.Prm.DataAccess
{
    /// <summary>
    /// Writes trace messages under a source name through System.Diagnostics.Trace.
    /// </summary>
    public class PrmTracing
    {
        private readonly string sourceName;

        public PrmTracing(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void TraceInformation(string message)
        {
            Trace.TraceInformation(sourceName + ": " + message);
        }
    }
}
