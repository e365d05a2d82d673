/*
 * Implements the one-time-password device, which collects a password and pin locally and obtains
 * signatures from a remote service. EnterAuthenticationPassword and EnterAuthenticationPin store
 * the credentials as SecureString values, which the HasAll and HasAny properties test. XmlSignData
 * turns them back into plain strings and sends them, with the authentication user name and each
 * item to sign, through the Corepoint client. It checks the reply at three levels and returns the
 * service's DigitalSignature elements after adding the stored identity fields. Dispose drops the
 * stored credentials.
 */
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.EPCS
{
    public class EPCSNetDeviceOTP : EPCSNetDevice, IDisposable
    {
        /// <summary>
        /// Null until entered and again after Dispose; each Enter call replaces the earlier value
        /// rather than adding to it.
        /// </summary>
        private SecureString _AuthenticationPassword;
        private SecureString _AuthenticationPin;

        /// <summary>
        /// Caller and signer identity, copied from the constructor parameters and written into each
        /// returned signature.
        /// </summary>
        private string _customerNumber = string.Empty;
        private string _signingInstance = string.Empty;
        private string _loggedOnUserName = string.Empty;
        private string _loggedOnUserDomain = string.Empty;
        private string _loggedOnUserWorkstation = string.Empty;
        private Guid _userPRMUid = Guid.Empty;
        private string _userPRMUserName = string.Empty;

        private Guid _signerUid = Guid.Empty;
        private string _signerSID = string.Empty;
        private string _signerUserName = string.Empty;
        private string _signerLastName = string.Empty;
        private string _signerFirstName = string.Empty;
        private string _signerAuthenticationUserName = string.Empty;
        private string _signerDEA = string.Empty;

        public EPCSNetDeviceOTP(EPCSNetDeviceParameters parms)
        {
            _customerNumber = parms.CustomerNumber;
            _signingInstance = parms.SigningInstance;
            _loggedOnUserName = parms.LoggedOnUserName;
            _loggedOnUserDomain = parms.LoggedOnUserDomain;
            _loggedOnUserWorkstation = parms.LoggedOnUserWorkstation;

            _userPRMUid = parms.UserPRMUid;
            _userPRMUserName = parms.UserPRMUserName;

            _signerSID = parms.SignerSID;
            _signerUid = parms.SignerUid;
            _signerUserName = parms.SignerUserName;
            _signerLastName = parms.SignerLastName;
            _signerFirstName = parms.SignerFirstName;
            _signerAuthenticationUserName = parms.SignerAuthenticationUserName;
            _signerDEA = parms.SignerDEA;
        }

        /// <summary>
        /// Clears both references, so HasAllAuthenticationInput and HasAnyAuthenticationInput
        /// report false afterwards.
        /// </summary>
        public void Dispose()
        {
            _AuthenticationPassword = null;
            _AuthenticationPin = null;
        }

        /// <summary>
        /// HasPassword and HasPin are true because the request carries both values; IsSelectable is
        /// false.
        /// </summary>
        public static EPCSNetDeviceConfiguration DeviceConfiguration
        {
            get
            {
                return new EPCSNetDeviceConfiguration()
                {
                    PinType = PinTypeEnum.OTP,
                    PinTypeName = "OTP",
                    IsSelectable = false,
                    HasPassword = true,
                    HasPin = true
                };
            }
        }

        #region Public Instance Override Methods

        public override PinTypeEnum PinType
        {
            get
            {
                return PinTypeEnum.OTP;
            }
        }

        /// <summary>
        /// Needs both values: with a password entered but no pin, this is false while
        /// HasAnyAuthenticationInput is true.
        /// </summary>
        public override bool HasAllAuthenticationInput
        {
            get
            {
                return (_AuthenticationPassword != null && _AuthenticationPin != null);
            }
        }

        public override bool HasAnyAuthenticationInput
        {
            get
            {
                return (_AuthenticationPassword != null || _AuthenticationPin != null);
            }
        }

        public override DateTime? CertificateExpirationDate()
        {
            return null;
        }

        #endregion

        #region Public Instance Functions

        /// <summary>
        /// Uses the stored password and pin plus the authentication user name, which must be set,
        /// and returns as many signatures as there are DigitalSignature elements in the reply.
        /// </summary>
        public override List<XElement> XmlSignData(PRMServerContext _serverContext, ICorepointClientUtil CorepointClientUtil, Dictionary<Guid, string> dataToSign, string challengeText)
        {
            if (string.IsNullOrEmpty(_signerAuthenticationUserName))
            {
                throw new EPCSNetSignatureException("OTP Exception. Authentication UserName not set.");
            }

            // The credentials leave their SecureString form here and travel as plain element text
            // inside the request; unlike the HID request, no usercode, deviceid or challenge text
            // is sent.
            var requestLoginXml = XDocument.Parse("<results/>");
            requestLoginXml.Root.Add(
                new XElement("email", _signerAuthenticationUserName),
                new XElement("password", EPCSNet.ConvertToUnsecureString(_AuthenticationPassword)),
                new XElement("pincode", EPCSNet.ConvertToUnsecureString(_AuthenticationPin))
            );

            // One DataToSign element per entry, keyed by its SignatureObjectUid; an empty
            // dictionary still produces a request.
            foreach (KeyValuePair<Guid, string> entry in dataToSign)
            {
                requestLoginXml.Root.Add(
                    new XElement("DataToSign",
                        new XElement("SignatureObjectUid", entry.Key),
                        new XElement("data", entry.Value)
                    )
                );

            }

            requestLoginXml.Root.Add(
                new XElement("version", "2")
            );

            // The payload travels as escaped text in contents, and the action name appears both
            // here and as the message type on the send.
            XDocument messageIn = XDocument.Parse("<request/>");
            messageIn.Root.Add(
                new XElement("action", "eRxOneTimePassword"),
                new XElement("RequestId", Guid.NewGuid().ToString()),
                new XElement("contents", requestLoginXml.ToString())
            );

            // A non-XML reply throws from Parse before the status check.
            requestLoginXml = XDocument.Parse(CorepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxOneTimePassword", messageIn.ToString()));

            // Envelope-level failure: the contents text becomes the exception message.
            if (XUtil.GetElementValue(requestLoginXml, "//response/status", string.Empty) != "success")
            {
                throw new EPCSNetSignatureException("OTP Exception. " + XUtil.GetElementValue(requestLoginXml, "//response/contents", string.Empty));
            }

            // A remote exception reported in the reply is passed by type and message to
            // EPCSNet.RethrowRemoteSignatureException.
            string exceptionType = XUtil.GetElementValue(requestLoginXml, "//Exception/Type", string.Empty);
            if (!string.IsNullOrEmpty(exceptionType))
            {
                string exceptionMessage = XUtil.GetElementValue(requestLoginXml, "//Exception/Message", string.Empty);
                EPCSNet.RethrowRemoteSignatureException(exceptionType, exceptionMessage);
            }

            // The contents text is a second XML document parsed on its own, so missing or empty
            // contents make this parse throw.
            requestLoginXml = XDocument.Parse(XUtil.GetElementValue(requestLoginXml, "//contents", string.Empty));

            // Any non-empty Error element in the inner document aborts signing.
            string error = XUtil.GetElementValue(requestLoginXml, "//Error", string.Empty);
            if (!string.IsNullOrEmpty(error))
            {
                throw new EPCSNetSignatureException("OTP Login Error: " + error);
            }

            var signatureList = new List<XElement>();
            // Each DigitalSignature is modified in place. CustomerNumber and SigningInstance are
            // inserted after its second child node, so a signature with fewer than two children
            // leaves NextNode null and the call throws.
            foreach (var item in requestLoginXml.XPathSelectElements("//DigitalSignature"))
            {
                // The Dr. First XML response does not contain the following but they are required to match the .Net response.
                item.FirstNode.NextNode.AddAfterSelf(
                    new XElement("CustomerNumber", _customerNumber),
                    new XElement("SigningInstance", _signingInstance)
                );
                // Appended in the same order as in the HID device, with PinType set to OTP.
                item.Add(
                    new XElement("PinType", PinTypeEnum.OTP),
                    new XElement("LoggedOnUserName", _loggedOnUserName),
                    new XElement("LoggedOnUserDomain", _loggedOnUserDomain),
                    new XElement("LoggedOnUserWorkstation", _loggedOnUserWorkstation),
                    new XElement("UserPRMUid", _userPRMUid.ToString()),
                    new XElement("SignerSID", _signerSID),
                    new XElement("SignerUid", _signerUid),
                    new XElement("SignerUserName", _signerUserName),
                    new XElement("SignerLastName", _signerLastName),
                    new XElement("SignerFirstName", _signerFirstName),
                    new XElement("SignerAuthenticationUserName", _signerAuthenticationUserName),
                    // whether or not the device supplies the signing DEA we will add an element to the digital sig so
                    // that we can verify the requester of the original details which may differ from the one traced back via the PIN device
                    new XElement("SignerDEA", _signerDEA)
                );
                signatureList.Add(item);
            }

            return signatureList;
        }

        /// <summary>
        /// Affects only signatures produced by later XmlSignData calls.
        /// </summary>
        public override void ResetSigningInstance(string signingInstance)
        {
            _signingInstance = signingInstance;
        }

        /// <summary>
        /// Must leave a non-empty value for XmlSignData to proceed.
        /// </summary>
        public override void ResetDeviceAuthenticationUserName(string authenticationUserName)
        {
            _signerAuthenticationUserName = authenticationUserName;
        }

        /// <summary>
        /// Wraps the text in a SecureString through EPCSNet.ConvertToSecureString, replacing any
        /// earlier password.
        /// </summary>
        public override void EnterAuthenticationPassword(string AuthenticationPassword)
        {
            _AuthenticationPassword = EPCSNet.ConvertToSecureString(AuthenticationPassword);
        }

        /// <summary>
        /// Wraps the text in a SecureString through EPCSNet.ConvertToSecureString, replacing any
        /// earlier pin.
        /// </summary>
        public override void EnterAuthenticationPin(string AuthenticationPin)
        {
            _AuthenticationPin = EPCSNet.ConvertToSecureString(AuthenticationPin);
        }

        #endregion

    }
}
