using System;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Signing failed: a device, certificate or signature check refused the data. The remote side reports it by its class name.
    /// </summary>
    public class EPCSNetSignatureException : Exception
    {
        public EPCSNetSignatureException(string message) : base(message)
        {
        }
    }
}
