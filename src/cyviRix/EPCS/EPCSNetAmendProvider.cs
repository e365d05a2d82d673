/*
 * Runs the amend step of EPCS signing for one provider record. The constructor passes a
 * ProviderEPCS to the base as signer info and also keeps it as the target, and it rejects the call
 * unless CanAmendEPCS passes and that provider is the logged-on PRM user. The caller sets
 * AmendAuthenticationUserName, then Sign validates the data, signs one concatenated signer string
 * through two-factor authentication and audits the result. The two-signature Finish verifies the
 * vouch and accepting signatures, checks who signed the accepting one, and appends both to the
 * target's DigitalSignatureXML. AuditEntryEPCS shapes each audit record from target and vouch
 * details.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Xml;

namespace cyviRix.EPCS
{
    public class EPCSNetAmendProvider : EPCSNet
    {
        /// <summary>
        /// The record being amended. The constructor also passes this same object to the base as
        /// the signer, and the two-signature Finish rewrites its DigitalSignatureXML.
        /// </summary>
        private ProviderEPCS _targetProviderEPCS;
        /// <summary>
        /// Only Add gets past the two-signature Finish. ChallengeText picks its wording from this
        /// value, and the appended XML records it as the AmendType attribute.
        /// </summary>
        private AmendTypeEnum _amendmentType;
        /// <summary>
        /// Fills both authentication-name slots in SignerDataValue and the Provider block of the
        /// audit. ValidateData throws while it is empty, so it must be set before Sign.
        /// </summary>
        private string _amendAuthenticationUserName;

        public EPCSNetAmendProvider(PRMServerContext serverContext,
                                    string customerNumber, 
                                    string signingInstance, 
                                    AppService.Core.Models.EPCS.PinTypeEnum pinType,
                                    string loggedOnUserName, 
                                    string loggedOnUserDomain, 
                                    string loggedOnUserWorkstation,
                                    AmendTypeEnum amendmentType,  
                                    Guid userPRMUid,
                                    ProviderEPCS signerProviderEPCS) :
            base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, ProviderEPCSToInfo(signerProviderEPCS))
        {
            _targetProviderEPCS = signerProviderEPCS;
            _amendmentType = amendmentType;

            // Checked before the identity test, so an unauthorized caller fails here whatever uid
            // was passed.
            if (!CanAmendEPCS(_targetProviderEPCS.Provider.Person.UserPRMPerson, _targetProviderEPCS.ProviderUid, serverContext))
            {
                throw new EPCSNetSignatureException("Provider not authorized to amend EPCS for this provider.");
            }

            // The target must be the logged-on user's own PRM record. For example, a provider that
            // passes CanAmendEPCS but has a different uid than userPRMUid still throws.
            if (_targetProviderEPCS.ProviderUid != userPRMUid)
            {
                throw new EPCSNetSignatureException("Provider not authorized to amend EPCS for this provider.");
            }
        }

        public string AmendAuthenticationUserName
        {
            set
            {
                _amendAuthenticationUserName = value;
                // Keeps the base's device authentication name in step with the value stored here.
                ResetDeviceAuthenticationUserName(value);
            }
            get
            {
                return _amendAuthenticationUserName;
            }
        }

        /// <summary>
        /// Writes only the two completion audit entries, with no signature check or XML change. If
        /// auditing throws, it writes a FailAmend entry with the message and rethrows.
        /// </summary>
        public override bool Finish()
        {
            try
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.Amend.ToString(), "Amend Completed");

                AuditEntry(AuditLabel, AuditSubTypeEnum.AmendComplete.ToString(), String.Empty);

                return true;
            }
            catch (Exception exc)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailAmend.ToString(), "Failure in writing Audit: " + exc.Message);

                throw exc;
            }
        }

        // Vouch AND Acceptance signatures supplied by caller
        public bool Finish(XElement vouchAmendSignature, XElement targetAmendSignature)
        {
            // Deny?
            if (vouchAmendSignature == null)
            {
                return false;
            }

            // Accept
            if (targetAmendSignature == null)
            {
                return false;
            }

            // Reached only when both signatures are present, because a missing one returns false
            // first. Any amendment type other than Add throws here, so only Add can complete
            // through this overload.
            if (_amendmentType != AmendTypeEnum.Add)
            {
                throw new EPCSNetSignatureException("Provider not authorized to amend EPCS for this provider.");
            }

            // Makre sure signature verifies
            if (!VerifySignature(
                    XUtil.GetElementValue<String>(vouchAmendSignature, "//DigitalSignature/DigestValue", String.Empty),
                    XUtil.GetElementValue<String>(vouchAmendSignature, "//DigitalSignature/X509Data", String.Empty),
                    XUtil.GetElementValue<String>(vouchAmendSignature, "//DigitalSignature/SignatureValue", String.Empty),
                    _serverContext, 
                    true))
            {
                // This check covers the vouch signature. Missing DigestValue, X509Data or
                // SignatureValue elements are read as String.Empty and passed on to
                // VerifySignature rather than raising here.
                throw new EPCSNetSignatureException("Digital Signature does not verify for Amend");
            }

            // Makre sure signature verifies
            if (!VerifySignature(
                    XUtil.GetElementValue<String>(targetAmendSignature, "//DigitalSignature/DigestValue", String.Empty),
                    XUtil.GetElementValue<String>(targetAmendSignature, "//DigitalSignature/X509Data", String.Empty),
                    XUtil.GetElementValue<String>(targetAmendSignature, "//DigitalSignature/SignatureValue", String.Empty),
                    _serverContext, 
                    true))
            {
                throw new EPCSNetSignatureException("Digital Signature does not verify for Amend");
            }

            // Ensure the signer in the accepting signature matches the targeted provider
            if (XUtil.GetElementValue<Guid>(targetAmendSignature, "//DigitalSignature/SignerUid", Guid.Empty) != _targetProviderEPCS.ProviderUid)
            {
                // A missing SignerUid is read as Guid.Empty. Otherwise any signer other than the
                // target provider throws, even when both signatures verified.
                throw new EPCSNetSignatureException("Provider not authorized to amend EPCS for this provider.");
            }

            // Amend target provider's digtal signature XML
            // Add target change to the digital signature XML
            // Add to signature XML
            XDocument TargetProviderDSXML = XDocument.Parse(this._targetProviderEPCS.DigitalSignatureXML);

            // Appended as a new child of the existing root, so each finished amend adds another
            // element. For example, the root gains AmendEPCSSignature AmendType="Add" wrapping
            // ProviderSignature (the accepting signature) and VouchSignature.
            TargetProviderDSXML.Root.Add(
                new XElement("AmendEPCSSignature",
                            new XAttribute("AmendType", _amendmentType.ToString()),
                            new XElement("ProviderSignature", targetAmendSignature),
                            new XElement("VouchSignature", vouchAmendSignature)
                        )
            );

            // Serialized back onto the shared ProviderEPCS object as a string. This method does
            // nothing further with it.
            _targetProviderEPCS.DigitalSignatureXML = TargetProviderDSXML.ToString();

            try
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.Amend.ToString(), "Amend Completed");

                AuditEntry(AuditLabel, AuditSubTypeEnum.AmendComplete.ToString(), String.Empty);

                return true;
            }
            catch (Exception exc)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailAmend.ToString(), "Failure in writing Audit: " + exc.Message);

                throw exc;
            }
        }

        /// <summary>
        /// Throws on the first rule that fails, in this order. The name, authentication-name and
        /// DEA checks read the passed info, while the last two read this instance's amend name and
        /// target record.
        /// </summary>
        private void ValidateData(ProviderEPCSInfo pcs)
        {
            String error = "Invalid request for signing amend EPCS";

            // First and last name must be present, valid Device Authentication User Name, valid DEA

            // First name required
            if (String.IsNullOrEmpty(pcs.FirstName))
            {
                throw new EPCSNetSignatureException(error + ".  Provider must have a First Name specified for the given SPI.");
            }

            // Last name required
            if (String.IsNullOrEmpty(pcs.LastName))
            {
                throw new EPCSNetSignatureException(error + ".  Provider must have a Last Name specified for the given SPI.");
            }

            // PIN reset Authentication User Name
            if (String.IsNullOrEmpty(pcs.AuthenticationUserName))
            {
                throw new EPCSNetSignatureException(error + ".  Provider must have an device authentication name specified for the given SPI.");
            }

            // DEA required
            if (String.IsNullOrEmpty(pcs.DEA))
            {
                throw new EPCSNetSignatureException(error + ".  Provider must have a DEA Number specified for the given SPI.");
            }

            // Amend Authentication User Name
            if (String.IsNullOrEmpty(_amendAuthenticationUserName))
            {
                throw new EPCSNetSignatureException(error + ".  Provider must have an device authentication name specified.");
            }

            // The target must already hold the signature XML that enabled EPCS, because the
            // two-signature Finish parses and extends it.
            if (_targetProviderEPCS.IsDBNullValue("DigitalSignatureXML"))
            {
                throw new EPCSNetSignatureException(error + "Signature that enabled Provider EPCS is missing.");
            }
        }

        /// <summary>
        /// Builds the string that Sign signs for the signer. The fields are joined with no
        /// separators in the order listed below, so reordering or adding a field changes the signed
        /// content.
        /// </summary>
        private String SignerDataValue
        {
            get
            {
                /*
                 *  SignerSID = SID of performing user, even for Proxy
                 *  SignerUID = UID of performing user, even for Proxy
                 *  SignerUserName 
                 *  SignerLastName 
                 *  SignerFirstName 
                 *  AuthenticationUserName
                 *  SignerDEA  
                 *  ProviderSID = SID of provider that the action is being taken for 
                 *  ProviderUID = UID of provider that the action is being taken for
                 *  ProviderLastName
                 *  ProviderFirstName
                 *  ProviderAuthenticationUserName
                 *  ProviderDEA
                */

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // The signer SID is looked up by the signer's uid here and by the target's uid in
                // the provider half.
                sb.Append(SignerSID(SignerProviderEPCSInfo.Context, SignerProviderEPCSInfo.ProviderUid));
                sb.Append(SignerProviderEPCSInfo.ProviderUid.ToString());
                sb.Append(ProviderUserName(SignerProviderEPCSInfo));
                sb.Append(ProviderLastName(SignerProviderEPCSInfo));
                sb.Append(ProviderFirstName(SignerProviderEPCSInfo));
                // The amend name fills both the signer and provider authentication slots, not the
                // signer info's own AuthenticationUserName.
                sb.Append(_amendAuthenticationUserName);
                sb.Append(SignerProviderEPCSInfo.DEA);
                sb.Append(SignerSID(SignerProviderEPCSInfo.Context, _targetProviderEPCS.ProviderUid));
                sb.Append(_targetProviderEPCS.ProviderUid.ToString());
                sb.Append(_targetProviderEPCS.LastName);
                sb.Append(_targetProviderEPCS.FirstName);
                sb.Append(_amendAuthenticationUserName);
                sb.Append(_targetProviderEPCS.DEA);

                return sb.ToString();
            }
        }

        public override String ChallengeText()
        {
            // Add reads "Add EPCS device for First Last", and every other type reads "Amend EPCS
            // device for First Last".
            if (_amendmentType == AmendTypeEnum.Add)
            {
                return "Add EPCS device for " + _targetProviderEPCS.FirstName + " " + _targetProviderEPCS.LastName;
            }
            else
            {
                return "Amend EPCS device for " + _targetProviderEPCS.FirstName + " " + _targetProviderEPCS.LastName;
            }
        }

        public override XElement Sign()
        {
            try
            {
                // Validate 
                if (SignerProviderEPCSInfo.ProviderUid == _targetProviderEPCS.ProviderUid)
                {
                    // The constructor makes the signer the target, so validation always runs.
                    ValidateData(SignerProviderEPCSInfo);
                }

                // Holds one entry keyed by the signer's uid, and only the first element
                // SignTwoFactorAuthentication returns is used.
                Dictionary<Guid, String> signers = new Dictionary<Guid, string>();

                signers.Add(SignerProviderEPCSInfo.ProviderUid, SignerDataValue);

                XElement signature = SignTwoFactorAuthentication(signers)[0];

                AuditEntry(AuditLabel, AuditSubTypeEnum.Signed.ToString(), String.Empty);

                return signature;
            }
            catch (EPCSNetPRMLoginException exc)
            {
                // The PRM and TFA login failures each get their own audit subtype. Their catches
                // must come before the general Exception catch, which audits everything else as
                // FailSign; every path rethrows.
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailPRMLogin.ToString(), exc.Message);

                throw exc;
            }
            catch (EPCSNetTFALoginException exc)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailTFALogin.ToString(), exc.Message);

                throw exc;
            }
            catch (Exception e)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to sign: " + e.Message);

                throw e;
            }
        }

        override protected String AuditLabel
        {
            get
            {
                return "AmendEPCS";
            }
        }

        override protected Guid AuditProviderUid
        {
            get
            {
                // Audit rows are attributed to the signer's uid.
                return SignerProviderEPCSInfo.ProviderUid;
            }
        }

        override protected Guid AuditVisitUid
        {
            get
            {
                // An amend is not tied to a visit, so the audit carries Guid.Empty here and for
                // the patient.
                return Guid.Empty;
            }
        }

        override protected Guid AuditPatientUid
        {
            get
            {
                return Guid.Empty;
            }
        }

        override protected XDocument AuditEntryEPCS(String AuditType, String AuditSubType, String AuditDetails)
        {
            // The time is UTC, but ReportedDateTime formats it with the current culture's short
            // date and short time patterns.
            DateTime now = DateTime.UtcNow;

            XDocument EPCSAuditData = XDocument.Parse("<EPCS/>");

            EPCSAuditData.Root.Add(new XElement("Details", AuditDetails));
            // Written empty, since an amend audit has no transmit status to report.
            EPCSAuditData.Root.Add(new XElement("TransmitStatus", String.Empty));

            EPCSAuditData.Root.Add(new XElement("PinType", PinType.ToString()));

            // Mixes sources: the name, uid and DEA come from the target, the authentication name
            // is the amend name, and DigitalSignature is the signer info's XML, or empty when that
            // is null or empty.
            EPCSAuditData.Root.Add(new XElement("Provider",
                                                new XElement("ProviderUid", _targetProviderEPCS.ProviderUid.ToString()),
                                                new XElement("LastName", _targetProviderEPCS.LastName),
                                                new XElement("FirstName", _targetProviderEPCS.FirstName),
                                                new XElement("AuthenticationUserName", _amendAuthenticationUserName),
                                                new XElement("DEA", _targetProviderEPCS.DEA),
                                                new XElement("DigitalSignature", String.IsNullOrEmpty(this.SignerProviderEPCSInfo.DigitalSignatureXML) ? String.Empty : SignerProviderEPCSInfo.DigitalSignatureXML)
                ));

            // Unlike the Provider block, Vouch uses the signer info's own AuthenticationUserName.
            EPCSAuditData.Root.Add(new XElement("Vouch", 
                                                new XElement("ProviderUid", this.SignerProviderEPCSInfo.ProviderUid.ToString()),
                                                new XElement("LastName", this.SignerProviderEPCSInfo.LastName),
                                                new XElement("FirstName", this.SignerProviderEPCSInfo.FirstName),
                                                new XElement("AuthenticationUserName", this.SignerProviderEPCSInfo.AuthenticationUserName),
                                                new XElement("DEA", this.SignerProviderEPCSInfo.DEA)
                ));

            XDocument d = XDocument.Parse("<results/>");

            // AuditData gets the EPCS document as a string, so it is stored as escaped text inside
            // the element rather than as child elements.
            d.Root.Add(new XElement("eRxAudit",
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
                                    new XElement("ReportedDateTime", now.ToShortDateString() + " " + now.ToShortTimeString()),
                                    new XElement("AuditData", EPCSAuditData.ToString())
                    )
            );

            return d;
        }

        protected override String HTMLDisplayTitle
        {
            get
            {
                // The title for the vouch signature display of this amend flow.
                return "Vouch Signature for Amend EPCS";
            }
        }

        override protected String HTMLDisplayNotice
        {
            get
            {
                // No notice text is shown for an amend.
                return String.Empty;
            }
        }
    }
}
