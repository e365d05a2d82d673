/*
 * Implements the no-authentication device, which builds placeholder signatures locally without
 * contacting any service. The constructor copies caller and signer identity from
 * EPCSNetDeviceParameters. XmlSignData turns each entry of dataToSign into a DigitalSignature
 * element holding a hash of the data, an empty signature value, empty certificate data and the
 * stored identity. Credential entry is ignored, and the device always reports its input as
 * complete.
 */
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace cyviRix.EPCS
{
    public class EPCSNetDeviceNone : EPCSNetDevice, IDisposable
    {
        /// <summary>
        /// Identity fields that XmlSignData copies into each generated signature.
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

        public EPCSNetDeviceNone(EPCSNetDeviceParameters parms)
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

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns a new description on each read; IsSelectable is false, unlike the HID device,
        /// and no password or pin is asked for.
        /// </summary>
        public static EPCSNetDeviceConfiguration DeviceConfiguration
        {
            get
            {
                return new EPCSNetDeviceConfiguration()
                {
                    PinType = PinTypeEnum.None,
                    PinTypeName = "None",
                    IsSelectable = false,
                    HasPassword = false,
                    HasPin = false
                };
            }
        }

        #region Public Instance Override Methods

        public override PinTypeEnum PinType
        {
            get
            {
                return PinTypeEnum.None;
            }
        }

        /// <summary>
        /// Takes effect on the next XmlSignData call.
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
        /// Always complete because there is nothing to enter; EnterAuthenticationPassword and
        /// EnterAuthenticationPin do nothing.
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
        /// Returns exactly one signature per dictionary entry and an empty list for an empty
        /// dictionary, with no remote call involved.
        /// </summary>
        public override List<XElement> XmlSignData(PRMServerContext _serverContext, ICorepointClientUtil CorepointClientUtil, Dictionary<Guid, string> dataToSign, string challengeText)
        {
            var signatureList = new List<XElement>();
            foreach (KeyValuePair<Guid, string> entry in dataToSign)
            {
                // A fresh document for each entry, so each returned element has its own parent.
                var signature = XDocument.Parse("<DigitalSignature/>");
                // The timestamp is UTC but rendered with DateTime.ToString, so its text format
                // follows the current culture. CustomerNumber and SigningInstance sit third and
                // fourth, the same positions where the HID and OTP devices insert them after the
                // second child of a service-made signature. DigestValue comes from
                // EPCSNet.HashValue of the data, while SignatureValue and X509Data stay empty.
                signature.Root.Add(
                    new XElement("SignatureDateTime", DateTime.UtcNow.ToString()),
                    new XElement("SignatureObjectUid", entry.Key),
                    new XElement("CustomerNumber", _customerNumber),
                    new XElement("SigningInstance", _signingInstance.ToString()),
                    new XElement("DigestValue", EPCSNet.HashValue(entry.Value)),
                    new XElement("SignatureValue", string.Empty),
                    new XElement("X509Data", string.Empty),
                    new XElement("PinType", PinTypeEnum.None),
                    new XElement("LoggedOnUserName", _loggedOnUserName),
                    new XElement("LoggedOnUserDomain", _loggedOnUserDomain),
                    new XElement("LoggedOnUserWorkstation", _loggedOnUserWorkstation),
                    new XElement("UserPRMUid", _userPRMUid.ToString()),
                    new XElement("SignerSID", _signerSID),
                    new XElement("SignerUid", _signerUid),
                    new XElement("SignerUserName", _signerUserName),
                    new XElement("SignerLastName", _signerLastName),
                    new XElement("SignerFirstName", _signerFirstName)
                );
                signatureList.Add(signature.Root);
            }

            return signatureList;
        }

        /// <summary>
        /// Ignored, because this device accepts no credentials.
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
