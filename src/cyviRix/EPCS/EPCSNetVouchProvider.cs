/*
 * Lets a provider who already holds EPCS rights vouch for enabling them for another provider. The
 * signer, who must be the logged-on user and must pass CanEnableEPCS, goes to the base class; the
 * target is kept in a private field. Sign validates only the signer's record, signs one string
 * that combines the signer's and the target's details, and audits the outcome. Finish audits only
 * the Grant subtype. Audit XML records the target under Provider and the signer under Vouch.
 */
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace cyviRix.EPCS
{
    public class EPCSNetVouchProvider : EPCSNet
    {
        /// <summary>
        /// Holds the provider being vouched for. It is set once in the constructor and read by
        /// SignerDataValue, ChallengeText and the audit builder.
        /// </summary>
        private ProviderEPCSInfo _targetProviderEPCSInfo;

        /// <summary>
        /// Converts the target ProviderEPCS to an info object and chains to the other constructor,
        /// so both overloads run the same checks.
        /// </summary>
        public EPCSNetVouchProvider(PRMServerContext serverContext, String customerNumber, String signingInstance, 
            PinTypeEnum pinType, String loggedOnUserName, String loggedOnUserDomain, String loggedOnUserWorkstation, Guid userPRMUid, 
            ProviderEPCS signerProviderEPCS, ProviderEPCS targetProviderEPCS)
            : this(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, signerProviderEPCS, ProviderEPCSToInfo (targetProviderEPCS))
        {

        }

        public EPCSNetVouchProvider(PRMServerContext serverContext, String customerNumber, String signingInstance,
            PinTypeEnum pinType, String loggedOnUserName, String loggedOnUserDomain, String loggedOnUserWorkstation, Guid userPRMUid,
            ProviderEPCS signerProviderEPCS, ProviderEPCSInfo targetProviderEPCSInfo)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, ProviderEPCSToInfo(signerProviderEPCS))
        {
            // The field is assigned before the authorization checks, but a failed check throws, so
            // no instance is ever returned with a rejected target.
            _targetProviderEPCSInfo = targetProviderEPCSInfo;

            // Both checks throw the same message, so a caller cannot tell which one failed. The
            // vouching person must pass CanEnableEPCS for the target, and must also be the
            // logged-on user.
            if (!CanEnableEPCS(signerProviderEPCS.Provider.Person.UserPRMPerson, targetProviderEPCSInfo.ProviderUid, serverContext))
                throw new EPCSNetSignatureException("Provider not authorized to enable EPCS for this provider.");

            if (signerProviderEPCS.ProviderUid != userPRMUid)
                throw new EPCSNetSignatureException("Provider not authorized to enable EPCS for this provider.");
        }

        /// <summary>
        /// Sign passes only the signer's info here, so the target's fields are not checked by this
        /// method. As in the provider flow, the first null or empty field throws.
        /// </summary>
        private void ValidateData(ProviderEPCSInfo pcs)
        {
            String invalidRequest = "Invalid request for signing enable EPCS";

            if (String.IsNullOrEmpty(pcs.FirstName))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have a First Name specified for the given SPI.");

            if (String.IsNullOrEmpty(pcs.LastName))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have a Last Name specified for the given SPI.");

            if (String.IsNullOrEmpty(pcs.AuthenticationUserName))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have an Device Authentication User Name specified for the given SPI.");

            if (String.IsNullOrEmpty(pcs.DEA))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have a DEA Number specified for the given SPI.");
        }

        #region Provider Methods

        /// <summary>
        /// The first block describes the signer and the second the target, concatenated with no
        /// separators, so field order matters. The target's SignerSID is resolved through the
        /// signer's context. The signer's authentication user name goes through
        /// DeviceAuthenticationUserName, while the target's is appended raw.
        /// </summary>
        private string SignerDataValue
        {
            get
            {
                // each text item is subsequently hashed in its 'signed' form to ensure non-repudiation
                var signerData = new StringBuilder();

                // signing provider
                signerData.Append(SignerSID(SignerProviderEPCSInfo.Context, SignerProviderEPCSInfo.ProviderUid));
                signerData.Append(SignerProviderEPCSInfo.ProviderUid.ToString());
                signerData.Append(ProviderUserName(SignerProviderEPCSInfo));
                signerData.Append(ProviderLastName(SignerProviderEPCSInfo));
                signerData.Append(ProviderFirstName(SignerProviderEPCSInfo));
                signerData.Append(DeviceAuthenticationUserName(SignerProviderEPCSInfo));
                signerData.Append(SignerProviderEPCSInfo.DEA);

                signerData.Append(SignerSID(SignerProviderEPCSInfo.Context, _targetProviderEPCSInfo.ProviderUid));
                signerData.Append(_targetProviderEPCSInfo.ProviderUid.ToString());
                signerData.Append(_targetProviderEPCSInfo.LastName);
                signerData.Append(_targetProviderEPCSInfo.FirstName);
                signerData.Append(_targetProviderEPCSInfo.AuthenticationUserName);
                signerData.Append(_targetProviderEPCSInfo.DEA);

                return signerData.ToString();
            }
        }
        #endregion

        #region EPCSNet Overrides

        /// <summary>
        /// Names the target, not the signer, giving "Grant EPCS rights to &lt;target first&gt;
        /// &lt;target last&gt;".
        /// </summary>
        public override String ChallengeText()
        {
            return String.Format("Grant EPCS rights to {0} {1}", new String[] { _targetProviderEPCSInfo.FirstName, _targetProviderEPCSInfo.LastName });
        }

        /// <summary>
        /// The signature dictionary is keyed by the signer's uid, not the target's. A validation
        /// failure falls into the general handler and is audited as FailSign.
        /// </summary>
        public override XElement Sign()
        {
            try
            {
                // Validate provider requirements
                ValidateData(SignerProviderEPCSInfo);

                var signatureData = new Dictionary<Guid, string>();
                signatureData.Add(SignerProviderEPCSInfo.ProviderUid, SignerDataValue);

                // Get XML for signed document
                XElement signatureXml = SignTwoFactorAuthentication(signatureData)[0];

                AuditEntry(AuditLabel, AuditSubTypeEnum.Signed.ToString(), String.Empty);

                return signatureXml;
            }
            catch (EPCSNetPRMLoginException ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailPRMLogin.ToString(), ex.Message);
                throw ex;
            }
            catch (EPCSNetTFALoginException ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailTFALogin.ToString(), ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to sign: " + GetFullExceptionMessage(ex));
                throw ex;
            }
        }

        /// <summary>
        /// Writes only the Grant row here, with no GrantComplete, and attempts a FailGrant row if
        /// that write throws.
        /// </summary>
        public override Boolean Finish()
        {
            try
            {
                // Audit vouch approval of enable EPCS
                AuditEntry(AuditLabel, AuditSubTypeEnum.Grant.ToString(), String.Empty);

                return true;
            }
            catch (Exception ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailGrant.ToString(), "Failure in writing Audit: " + GetFullExceptionMessage(ex));
                throw ex;
            }
        }

        #endregion

        #region Private Methods

        protected override String AuditLabel { get { return "EnableEPCSVouch"; } }
        protected override Guid AuditProviderUid { get { return SignerProviderEPCSInfo.ProviderUid; } }
        protected override Guid AuditVisitUid { get { return Guid.Empty; } }
        protected override Guid AuditPatientUid { get { return Guid.Empty; } }

        /// <summary>
        /// Unlike the provider flow, this audit has a Vouch element for the signer alongside the
        /// Provider element, which holds the target, and it has no DigitalSignature element. The
        /// other eRxAudit fields and the culture-dependent UTC timestamp match the provider flow.
        /// </summary>
        protected override XDocument AuditEntryEPCS(String AuditType, String AuditSubType, String AuditDetails)
        {
            DateTime utcNow = DateTime.UtcNow;
            String reportedDateTime = utcNow.ToShortDateString() + " " + utcNow.ToShortTimeString();

            var auditEPCS = XDocument.Parse("<EPCS/>");
            auditEPCS.Root.Add(
                new XElement("Details", AuditDetails),
                new XElement("TransmitStatus", String.Empty),
                new XElement("PinType", PinType.ToString()),
                new XElement("Provider",
                    new XElement("ProviderUid", _targetProviderEPCSInfo.ProviderUid.ToString()),
                    new XElement("LastName", _targetProviderEPCSInfo.LastName),
                    new XElement("FirstName", _targetProviderEPCSInfo.FirstName),
                    new XElement("AuthenticationUserName", _targetProviderEPCSInfo.AuthenticationUserName),
                    new XElement("DEA", _targetProviderEPCSInfo.DEA)),
                new XElement("Vouch",
                    new XElement("ProviderUid", SignerProviderEPCSInfo.ProviderUid.ToString()),
                    new XElement("LastName", SignerProviderEPCSInfo.LastName),
                    new XElement("FirstName", SignerProviderEPCSInfo.FirstName),
                    new XElement("AuthenticationUserName", SignerProviderEPCSInfo.AuthenticationUserName),
                    new XElement("DEA", SignerProviderEPCSInfo.DEA)));

            var xml = XDocument.Parse("<results/>");
            xml.Root.Add(new XElement("eRxAudit",
                        new XElement("AuditType", AuditType),
                        new XElement("AuditSubType", AuditSubType),
                        new XElement("UserName", LoggedOnUserName),
                        new XElement("Domain", LoggedOnUserDomain),
                        new XElement("Workstation", LoggedOnUserWorkstation),
                        new XElement("UserPRMUid", UserPRMUid.ToString()),
                        new XElement("UserPRMUserName", UserPRMUserName),
                        new XElement("SignerUserName", SignerUserName),
                        new XElement("ProviderUid", AuditProviderUid),
                        new XElement("CustomerNumber", CustomerNumber),
                        new XElement("SigningInstance", SigningInstance),
                        new XElement("ReportedDateTime", reportedDateTime),
                        new XElement("AuditData", auditEPCS.ToString())));

            return xml;
        }

        #endregion

        #region HTML Rendering Overrides

        /// <summary>
        /// This class does not override HTMLDisplayEPCSAgreement; only the provider's own signing
        /// flow sets it.
        /// </summary>
        protected override String HTMLDisplayTitle
        {
            get { return "Vouch Signature for Enabling EPCS"; }
        }

        protected override String HTMLDisplayNotice
        {
            get { return String.Empty; }
        }
        #endregion
    }
}
