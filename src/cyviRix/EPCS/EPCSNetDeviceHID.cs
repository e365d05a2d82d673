/*
 * Implements the HID phone signing device, which gets signatures from a remote service instead of
 * signing locally. The constructor copies caller and signer identity from EPCSNetDeviceParameters
 * into fields. XmlSignData sends the authentication user name, the challenge text and each item to
 * sign through the Corepoint client, then checks the reply at three levels. It returns the
 * service's DigitalSignature elements after adding the stored identity fields to each. The
 * password and pin entry methods do nothing, so the device reports its input as always complete.
 */
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.EPCS
{
    public class EPCSNetDeviceHID : EPCSNetDevice, IDisposable
    {
        /// <summary>
        /// Identity of the logged-on workstation user, copied into every returned signature.
        /// </summary>
        private string _customerNumber = string.Empty;
        private string _signingInstance = string.Empty;
        private string _loggedOnUserName = string.Empty;
        private string _loggedOnUserDomain = string.Empty;
        private string _loggedOnUserWorkstation = string.Empty;
        private Guid _userPRMUid = Guid.Empty;
        private string _userPRMUserName = string.Empty;

        /// <summary>
        /// Signer identity; _signerAuthenticationUserName must be non-empty before XmlSignData runs
        /// and can be replaced through ResetDeviceAuthenticationUserName.
        /// </summary>
        private Guid _signerUid = Guid.Empty;
        private string _signerSID = string.Empty;
        private string _signerUserName = string.Empty;
        private string _signerLastName = string.Empty;
        private string _signerFirstName = string.Empty;
        private string _signerAuthenticationUserName = string.Empty;
        private string _signerDEA = string.Empty;

        public EPCSNetDeviceHID(EPCSNetDeviceParameters parms)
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
        /// Nothing to release, because the device holds no credentials.
        /// </summary>
        public void Dispose()
        {
        }
        public override PinTypeEnum PinType
        {
            get
            {
                return PinTypeEnum.HID;
            }
        }

        /// <summary>
        /// Returns a new description on each read; HasPassword and HasPin are false because
        /// EnterAuthenticationPassword and EnterAuthenticationPin ignore their input.
        /// </summary>
        public static EPCSNetDeviceConfiguration DeviceConfiguration
        {
            get
            {
                return new EPCSNetDeviceConfiguration()
                {
                    PinType = PinTypeEnum.HID,
                    PinTypeName = "HID Phone",
                    IsSelectable = true,
                    HasPassword = false,
                    HasPin = false
                };
            }
        }

        #region Public Instance Override Methods

        /// <summary>
        /// True with no input entered, since this device collects none.
        /// </summary>
        public override bool HasAllAuthenticationInput
        {
            get
            {
                return true;
            }
        }

        public override bool HasAnyAuthenticationInput
        {
            get
            {
                return false;
            }
        }

        public override DateTime? CertificateExpirationDate()
        {
            return null;
        }

        #endregion

        #region Public Instance Functions

        /// <summary>
        /// Makes one synchronous round trip; the number of returned signatures follows the
        /// DigitalSignature elements in the reply, not the size of dataToSign.
        /// </summary>
        public override List<XElement> XmlSignData(PRMServerContext _serverContext, ICorepointClientUtil CorepointClientUtil, Dictionary<Guid, string> dataToSign, string challengeText)
        {
            if (string.IsNullOrEmpty(_signerAuthenticationUserName))
            {
                throw new EPCSNetSignatureException("HID Exception. Authentication UserName not set.");
            }

            // The same authentication user name fills both email and usercode, and deviceid is
            // sent empty.
            var requestLoginXml = XDocument.Parse("<results/>");
            requestLoginXml.Root.Add(
                new XElement("email", _signerAuthenticationUserName),
                new XElement("usercode", _signerAuthenticationUserName),
                new XElement("deviceid", ""),
                new XElement("challengetext", challengeText)
            );

            // With an empty dictionary no DataToSign elements are added, yet the request is still
            // sent.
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

            // Like the payload, this inner document is carried as escaped text in contents.
            XDocument messageIn = XDocument.Parse("<request/>");
            messageIn.Root.Add(
                new XElement("action", "eRxHIDPhoneAuthentication"),
                new XElement("RequestId", Guid.NewGuid().ToString()),
                new XElement("contents", requestLoginXml.ToString())
            );

            // Reuses requestLoginXml for the reply; a non-XML reply throws from Parse before any
            // status check.
            requestLoginXml = XDocument.Parse(CorepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxHIDPhoneAuthentication", messageIn.ToString()));

            // First level: the transport envelope must say success, otherwise its contents text
            // becomes the exception message.
            if (XUtil.GetElementValue(requestLoginXml, "//response/status", string.Empty) != "success")
            {
                throw new EPCSNetSignatureException("HID Exception. " + XUtil.GetElementValue(requestLoginXml, "//response/contents", string.Empty));
            }

            // Second level: a remote exception reported in the reply is handed to
            // EPCSNet.RethrowRemoteSignatureException by type and message.
            string exceptionType = XUtil.GetElementValue(requestLoginXml, "//Exception/Type", string.Empty);
            if (!string.IsNullOrEmpty(exceptionType))
            {
                string exceptionMessage = XUtil.GetElementValue(requestLoginXml, "//Exception/Message", string.Empty);
                EPCSNet.RethrowRemoteSignatureException(exceptionType, exceptionMessage);
            }

            // Third level: the contents text is itself an XML document and is parsed again, so
            // empty or missing contents fail here.
            requestLoginXml = XDocument.Parse(XUtil.GetElementValue(requestLoginXml, "//contents", string.Empty));

            // Any non-empty Error element in the inner document aborts signing.
            string error = XUtil.GetElementValue(requestLoginXml, "//Error", string.Empty);
            if (!string.IsNullOrEmpty(error))
            {
                throw new EPCSNetSignatureException("HID Login Error: " + error);
            }

            var signatureList = new List<XElement>();
            // Each DigitalSignature is edited in place. CustomerNumber and SigningInstance go
            // right after its second child node, which must exist or NextNode is null and the call
            // throws. For a signature starting with A, B, C, the result is A, B, CustomerNumber,
            // SigningInstance, C.
            foreach (var item in requestLoginXml.XPathSelectElements("//DigitalSignature"))
            {
                // The Dr. First XML response does not contain the following but they are required to match the .Net response.
                item.FirstNode.NextNode.AddAfterSelf(
                    new XElement("CustomerNumber", _customerNumber),
                    new XElement("SigningInstance", _signingInstance)
                );
                // The remaining identity fields are appended at the end, in an order that matches
                // the None device's layout up to SignerFirstName.
                item.Add(
                    new XElement("PinType", PinTypeEnum.HID),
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
                // The element stays attached to the parsed reply document, so callers receive it
                // with that parent.
                signatureList.Add(item);
            }

            return signatureList;
        }


        /// <summary>
        /// Later XmlSignData calls stamp signatures with the new value.
        /// </summary>
        public override void ResetSigningInstance(string signingInstance)
        {
            _signingInstance = signingInstance;
        }

        public override void ResetDeviceAuthenticationUserName(string authenticationUserName)
        {
            _signerAuthenticationUserName = authenticationUserName;
        }

        /// <summary>
        /// Ignored, because this device takes no password or pin.
        /// </summary>
        public override void EnterAuthenticationPassword(string AuthenticationPassword)
        {
        }

        public override void EnterAuthenticationPin(string AuthenticationPin)
        {
        }

        #endregion
    }
}
