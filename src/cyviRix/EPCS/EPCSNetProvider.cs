/*
 * Lets a provider sign to grant EPCS rights to themselves. The constructor creates a new
 * ProviderEPCS record for the target provider through GetProviderEPCS, converts it to an info
 * object and passes that to the base constructor, whose members read it back as
 * SignerProviderEPCSInfo. Sign validates that record, builds one signer string keyed by the
 * provider uid, sends it to two-factor signing and audits success or the kind of failure. Finish
 * then audits the grant; its two-argument overload first wraps the provider and vouch signatures
 * in one XML document and stores it on the EPCS record.
 */
using AppService.Core.Models.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace cyviRix.EPCS
{
    public class EPCSNetProvider : EPCSNet
    {
        /// <summary>
        /// Base-constructor arguments are evaluated before this body runs, so GetProviderEPCS has
        /// already created the ProviderEPCS object before the uid check can reject the call.
        /// </summary>
        public EPCSNetProvider(PRMServerContext serverContext, string customerNumber, string signingInstance, PinTypeEnum pinType, string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation, Guid userPRMUid, Provider targetProvider, string authenticationUserName, string dea)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, ProviderEPCSToInfo(GetProviderEPCS(targetProvider, authenticationUserName, dea)))
        {
            // A provider may only enable EPCS for themselves here: the target's person uid must
            // equal the logged-on user's uid, otherwise construction fails.
            if (targetProvider.PersonUid != userPRMUid)
                throw new EPCSNetSignatureException("Provider not authorized to enable EPCS for this provider.");
        }

        /// <summary>
        /// Builds the EPCS record for a provider, refusing one who already has a record, so this
        /// path yields at most one record per person uid. Names come from the provider's Person,
        /// while the authentication user name and DEA come from the caller. Inactive is set to
        /// false.
        /// </summary>
        public static ProviderEPCS GetProviderEPCS(Provider provider, string authenticationUserName, string dea)
        {
            // The existence lookup runs inside an ObjectContextUnloadType scope for the
            // ProviderEPCS type, and that scope is disposed before the new object is created.
            using (new Neo.Core.Util.ObjectContextUnloadType(provider.Context, new Type[] { typeof(ProviderEPCS) }))
            {
                if (new ProviderEPCSFactory(provider.Context).FindObject(provider.PersonUid) != null)
                    throw new EPCSNetSignatureException("Provider already has EPCS rights");
            }
            ProviderEPCS _providerEPCS = new ProviderEPCSFactory(provider.Context).CreateObject(provider.PersonUid);
            _providerEPCS.AuthenticationUserName = authenticationUserName;
            _providerEPCS.LastName = provider.Person.LastName;
            _providerEPCS.FirstName = provider.Person.FirstName;
            _providerEPCS.DEA = dea;
            _providerEPCS.Inactive = false;
            return _providerEPCS;
        }

        /// <summary>
        /// Checks the four fields in order, and the first one that is null or empty throws. A value
        /// made only of whitespace passes. Because Sign calls this inside its try, a failure here
        /// is audited as FailSign.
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
        /// Values are concatenated with no separators, so the signed string depends on field order:
        /// reordering or adding an Append changes what is signed. Two blocks are built from the
        /// same signer info; the first reads names through the ProviderUserName, ProviderLastName
        /// and ProviderFirstName helpers, and the second reads the raw fields.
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
                signerData.Append(SignerProviderEPCSInfo.AuthenticationUserName);
                signerData.Append(SignerProviderEPCSInfo.DEA);

                signerData.Append(SignerSID(SignerProviderEPCSInfo.Context, SignerProviderEPCSInfo.ProviderUid));
                signerData.Append(SignerProviderEPCSInfo.ProviderUid.ToString());
                signerData.Append(SignerProviderEPCSInfo.LastName);
                signerData.Append(SignerProviderEPCSInfo.FirstName);
                signerData.Append(SignerProviderEPCSInfo.AuthenticationUserName);
                signerData.Append(SignerProviderEPCSInfo.DEA);

                return signerData.ToString();
            }
        }
        #endregion

        #region EPCSNet Overrides

        /// <summary>
        /// The string array is passed as the params object array, so {0} is the first name and {1}
        /// is the last name, giving "Grant EPCS rights to &lt;first&gt; &lt;last&gt;".
        /// </summary>
        public override String ChallengeText()
        {
            return String.Format("Grant EPCS rights to {0} {1}", new String[] { SignerProviderEPCSInfo.FirstName, SignerProviderEPCSInfo.LastName });
        }

        /// <summary>
        /// The steps run in this order: validate, build a single-entry dictionary keyed by the
        /// signer's provider uid, sign, take the first returned element, then audit Signed. The
        /// audit runs only after signing returns.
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
        /// Writes two audit rows, Grant followed by GrantComplete. If either one throws, a
        /// FailGrant row is attempted before the exception is rethrown.
        /// </summary>
        public override Boolean Finish() 
        {
            try
            {
                // Audit approval of enable EPCS 
                AuditEntry(AuditLabel, AuditSubTypeEnum.Grant.ToString(), String.Empty);
                AuditEntry(AuditLabel, AuditSubTypeEnum.GrantComplete.ToString(), String.Empty);

                return true;
            }
            catch (Exception ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailGrant.ToString(), "Failure in writing Audit: " + GetFullExceptionMessage(ex));
                throw ex;
            }
        }

        /// <summary>
        /// Stores the provider and vouch signatures on the provider's EPCS record and audits the grant of rights for enable EPCS
        /// </summary>
        public Boolean Finish(XElement vouchSignature, XElement providerSignature)
        {
            // The combined document is <EnableEPCSSignature> with a ProviderSignature child
            // followed by a VouchSignature child, each wrapping the signature element it was
            // given.
            var vouchAndProviderSignatures = XDocument.Parse("<EnableEPCSSignature/>");
            vouchAndProviderSignatures.Root.Add(  
                new XElement("ProviderSignature", providerSignature),
                new XElement("VouchSignature", vouchSignature));

            // The record is found by the signer's uid. If none exists, the assignment throws
            // before the try block, so no FailGrant audit is written.
            var providerEPCSFactory = new ProviderEPCSFactory(SignerProviderEPCSInfo.Context);
            var _providerEPCS = providerEPCSFactory.FindObject(SignerProviderEPCSInfo.ProviderUid); 
            // The XML is stored as serialized text on the record. This assignment happens before
            // the Grant audit rows are written.
            _providerEPCS.DigitalSignatureXML = vouchAndProviderSignatures.ToString();

            try
            {
                // Audit approval of enable EPCS 
                AuditEntry(AuditLabel, AuditSubTypeEnum.Grant.ToString(), String.Empty);
                AuditEntry(AuditLabel, AuditSubTypeEnum.GrantComplete.ToString(), String.Empty);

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

        /// <summary>
        /// This label separates these audit rows from the vouch flow's "EnableEPCSVouch". The visit
        /// and patient uids are Guid.Empty because enabling EPCS involves neither a visit nor a
        /// patient.
        /// </summary>
        protected override String AuditLabel { get { return "EnableEPCSProvider"; } }
        protected override Guid AuditProviderUid { get { return SignerProviderEPCSInfo.ProviderUid; } }
        protected override Guid AuditVisitUid { get { return Guid.Empty; } }
        protected override Guid AuditPatientUid { get { return Guid.Empty; } }

        /// <summary>
        /// Builds an inner &lt;EPCS&gt; document describing the signer and places it, serialized as
        /// text, in AuditData. As a result it appears as escaped text rather than as child elements
        /// of eRxAudit.
        /// </summary>
        protected override XDocument AuditEntryEPCS(String AuditType, String AuditSubType, String AuditDetails)
        {
            DateTime utcNow = DateTime.UtcNow;
            // The time is taken in UTC, but the short date and time patterns follow the current
            // culture, so the text format can differ between machines.
            String reportedDateTime = utcNow.ToShortDateString() + " " + utcNow.ToShortTimeString();

            var auditEPCS = XDocument.Parse("<EPCS/>");
            auditEPCS.Root.Add(
                new XElement("Details", AuditDetails),
                new XElement("TransmitStatus", String.Empty),
                new XElement("PinType", PinType.ToString()),
                new XElement("Provider",
                    new XElement("ProviderUid", SignerProviderEPCSInfo.ProviderUid.ToString()),
                    new XElement("LastName", SignerProviderEPCSInfo.LastName),
                    new XElement("FirstName", SignerProviderEPCSInfo.FirstName),
                    new XElement("AuthenticationUserName", SignerProviderEPCSInfo.AuthenticationUserName),
                    new XElement("DEA", SignerProviderEPCSInfo.DEA),
                    new XElement("DigitalSignature", String.IsNullOrEmpty(SignerProviderEPCSInfo.DigitalSignatureXML) ? String.Empty : SignerProviderEPCSInfo.DigitalSignatureXML)));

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

        protected override String HTMLDisplayTitle
        {
            get { return "Provider Signature for Enabling EPCS"; }
        }

        protected override String HTMLDisplayNotice
        {
            get { return String.Empty; }
        }

        /// <summary>
        /// This class asks for the EPCS agreement to be shown on the rendered page.
        /// </summary>
        protected override Boolean HTMLDisplayEPCSAgreement
        {
            get { return true; }
        }

        #endregion
    }
}
