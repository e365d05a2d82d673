using System;

namespace cyviRix.EPCS
{
    /// <summary>
    /// An audit entry could not be recorded. The remote side reports it by its class name.
    /// </summary>
    public class EPCSNetAuditException : Exception
    {
        public EPCSNetAuditException(string message) : base(message)
        {
        }
    }
}
