using System;

namespace cyviRix.EPCS
{
    /// <summary>
    /// What a signing device is told about the signing: the practice, the user logged on and the
    /// signer.
    /// </summary>
    public class EPCSNetDeviceParameters
    {
        public string CustomerNumber { get; set; }
        public string SigningInstance { get; set; }
        public string LoggedOnUserName { get; set; }
        public string LoggedOnUserDomain { get; set; }
        public string LoggedOnUserWorkstation { get; set; }
        public Guid UserPRMUid { get; set; }
        public string UserPRMUserName { get; set; }
        public Guid SignerUid { get; set; }
        public string SignerSID { get; set; }
        public string SignerUserName { get; set; }
        public string SignerLastName { get; set; }
        public string SignerFirstName { get; set; }
        public string SignerAuthenticationUserName { get; set; }
        public string SignerDEA { get; set; }
    }
}
