using System;

namespace cyviRix.EPCS
{
    /// <summary>
    /// The practice-management (PRM) sign-in was refused. The remote side reports it by its class name.
    /// </summary>
    public class EPCSNetPRMLoginException : Exception
    {
        public EPCSNetPRMLoginException(string message) : base(message)
        {
        }
    }
}
