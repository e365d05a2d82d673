using System;

namespace cyviRix.EPCS
{
    /// <summary>
    /// The two-factor credential (device password, PIN or one-time code) was refused. The remote side reports it by its class name.
    /// </summary>
    public class EPCSNetTFALoginException : Exception
    {
        public EPCSNetTFALoginException(string message) : base(message)
        {
        }
    }
}
