/*
 * Builds and audits a vouch signature in which one provider, the signer, adds or amends the EPCS
 * device of a target provider. The constructor checks that the signer may amend the target and is
 * the logged-on PRM user. Callers then set TargetAuthenticationUserName, get the prompt from
 * ChallengeText, get the signed XML from Sign, and later pass that XML to Finish(XElement) for
 * verification. Sign, the signed text and the audit builder all read the same target record and
 * target authentication name, so the name must be set before Sign. Success and failure are both
 * written through AuditEntry under the AmendEPCSVouch label.
 */
namespace cyviRix.EPCS
{
    public class EPCSNetAmendVouchProvider : EPCSNet
    {
        /// <summary>
        /// The provider whose device is amended; its uid, names and DEA go into the signed text,
        /// the challenge and the Provider block of the audit, while the signer comes from the base
        /// class's SignerProviderEPCSInfo.
        /// </summary>
        private cyviRix.Prm.BusinessObject.ProviderEPCS _targetProviderEPCS;

        /// <summary>
        /// Add yields an "Add" challenge; every other value yields "Amend".
        /// </summary>
        private AmendTypeEnum _amendmentType;

        /// <summary>
        /// Device authentication name for the target, held apart from the target record and exposed
        /// through TargetAuthenticationUserName; it is only checked by ValidateData inside Sign,
        /// and only when signer and target differ.
        /// </summary>
        private string AmendAuthenticationUserName;

        /// <summary>
        /// The signer record is converted by ProviderEPCSToInfo for the base class, while the
        /// target record is kept as given. The constructor reads
        /// signerProviderEPCS.Provider.Person, so these must be non-null. Either check failing
        /// throws, so no object is returned. The signer must pass CanAmendEPCS for the target uid,
        /// and the signer's uid must equal userPRMUid, so a provider can only vouch as the
        /// logged-on user. Both checks throw the same message.
        /// </summary>
        public EPCSNetAmendVouchProvider(cyviRix.Framework.Context.PRMServerContext serverContext, string customerNumber, string signingInstance, AppService.Core.Models.EPCS.PinTypeEnum pinType, string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation, AmendTypeEnum amendmentType, System.Guid userPRMUid, cyviRix.Prm.BusinessObject.ProviderEPCS signerProviderEPCS, cyviRix.Prm.BusinessObject.ProviderEPCS targetProviderEPCS)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, ProviderEPCSToInfo(signerProviderEPCS))
        {
            this._targetProviderEPCS = targetProviderEPCS;
            this._amendmentType = amendmentType;
            if (!CanAmendEPCS(signerProviderEPCS.Provider.Person.UserPRMPerson, targetProviderEPCS.ProviderUid, serverContext))
            {
                throw new EPCSNetSignatureException("Provider not authorized to amend EPCS for this provider.");
            }

            if (signerProviderEPCS.ProviderUid != userPRMUid)
            {
                throw new EPCSNetSignatureException("Provider not authorized to amend EPCS for this provider.");
            }
        }

        /// <summary>
        /// Must be non-empty before Sign when signer and target differ; the value is appended to
        /// the signed text and written to the audit's Provider block.
        /// </summary>
        public string TargetAuthenticationUserName
        {
            get
            {
                return AmendAuthenticationUserName;
            }

            set
            {
                AmendAuthenticationUserName = value;
            }
        }

        
        /// <summary>
        /// Writes the completion audit entry and returns true. If the audit write throws, a
        /// FailAmend entry is attempted and the exception is rethrown.
        /// </summary>
        public override bool Finish()
        {
            try
            {
                AuditEntry(AuditLabel, EPCSNet.AuditSubTypeEnum.Amend.ToString(), "Amend By One Provider Completed");
                return true;
            }
            catch (System.Exception e)
            {
                AuditEntry(AuditLabel, EPCSNet.AuditSubTypeEnum.FailAmend.ToString(), "Failure in writing Audit: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// A null element returns false without writing any audit. The digest, certificate data and
        /// signature value are read from DigitalSignature children, each defaulting to empty when
        /// missing, and are passed to VerifySignature. A failed check throws instead of returning
        /// false. On success the result comes from Finish(), which writes the completion audit.
        /// </summary>
        public bool Finish(System.Xml.Linq.XElement vouchAmendSignature)
        {
            if (vouchAmendSignature == null)
            {
                return false;
            }

            if (!VerifySignature(cyviRix.Framework.Xml.XUtil.GetElementValue<string>(vouchAmendSignature, "//DigitalSignature/DigestValue", string.Empty),
                                 cyviRix.Framework.Xml.XUtil.GetElementValue<string>(vouchAmendSignature, "//DigitalSignature/X509Data", string.Empty),
                                 cyviRix.Framework.Xml.XUtil.GetElementValue<string>(vouchAmendSignature, "//DigitalSignature/SignatureValue", string.Empty),
                                 _serverContext,
                                 true))
            {
                throw new EPCSNetSignatureException("Digital Signature does not verify for Amend");
            }

            return Finish();
        }

        /// <summary>
        /// Receives the signer's info, so the first four checks apply to the signer, while the last
        /// applies to the target's authentication name. Checks run in order and the first missing
        /// value throws, so the message names only that value. Sign calls this only when signer and
        /// target differ.
        /// </summary>
        private void ValidateData(ProviderEPCSInfo pcs)
        {
            string invalidDataMessagePrefix = "Invalid request for signing amend EPCS";
            if (string.IsNullOrEmpty(pcs.FirstName))
            {
                throw new EPCSNetSignatureException(string.Format("{0}.  Provider must have a First Name specified for the given SPI.", invalidDataMessagePrefix));
            }

            if (string.IsNullOrEmpty(pcs.LastName))
            {
                throw new EPCSNetSignatureException(string.Format("{0}.  Provider must have a Last Name specified for the given SPI.", invalidDataMessagePrefix));
            }

            if (string.IsNullOrEmpty(pcs.AuthenticationUserName))
            {
                throw new EPCSNetSignatureException(string.Format("{0}.  Provider must have an device authentication name specified for the given SPI.", invalidDataMessagePrefix));
            }

            if (string.IsNullOrEmpty(pcs.DEA))
            {
                throw new EPCSNetSignatureException(string.Format("{0}.  Provider must have a DEA Number specified for the given SPI.", invalidDataMessagePrefix));
            }

            //Device authentication user name (target provider)
            if (string.IsNullOrEmpty(AmendAuthenticationUserName))
            {
                throw new EPCSNetSignatureException(string.Format("{0}.  Provider must have an device authentication name specified.", invalidDataMessagePrefix));
            }
        }

        /// <summary>
        /// Text handed to the device for signing: seven signer values followed by six target
        /// values, appended with no separators. For the target, the authentication name comes from
        /// AmendAuthenticationUserName instead of the record, and SignerSID is called with the
        /// signer's context but the target's uid. Any change to the order or set of values changes
        /// the signed string.
        /// </summary>
        private string SignerDataValue
        {
            get
            {
                System.Text.StringBuilder signData = new System.Text.StringBuilder();
                signData.Append(SignerSID(SignerProviderEPCSInfo.Context, SignerProviderEPCSInfo.ProviderUid));
                signData.Append(SignerProviderEPCSInfo.ProviderUid.ToString());
                signData.Append(ProviderUserName(SignerProviderEPCSInfo));
                signData.Append(ProviderLastName(SignerProviderEPCSInfo));
                signData.Append(ProviderFirstName(SignerProviderEPCSInfo));
                signData.Append(DeviceAuthenticationUserName(SignerProviderEPCSInfo));
                signData.Append(SignerProviderEPCSInfo.DEA);
                signData.Append(SignerSID(SignerProviderEPCSInfo.Context, this._targetProviderEPCS.ProviderUid));
                signData.Append(this._targetProviderEPCS.ProviderUid.ToString());
                signData.Append(this._targetProviderEPCS.LastName);
                signData.Append(this._targetProviderEPCS.FirstName);
                signData.Append(AmendAuthenticationUserName);
                signData.Append(this._targetProviderEPCS.DEA);
                return signData.ToString();
            }
        }

        /// <summary>
        /// Example: with Add and a target named Jo Ng, the text is "Add EPCS device for Jo Ng"; any
        /// other amendment type gives "Amend EPCS device for Jo Ng".
        /// </summary>
        public override string ChallengeText()
        {
            return (_amendmentType == AmendTypeEnum.Add) ? "Add EPCS device for " + this._targetProviderEPCS.FirstName + " " + this._targetProviderEPCS.LastName
                                                         : "Amend EPCS device for " + this._targetProviderEPCS.FirstName + " " + this._targetProviderEPCS.LastName;
        }

        public override System.Xml.Linq.XElement Sign()
        {
            try
            {
                // When a provider amends their own record, validation is skipped. Otherwise a
                // missing name, DEA or authentication name throws, and the last catch audits it as
                // FailSign.
                if (this.SignerProviderEPCSInfo.ProviderUid != this._targetProviderEPCS.ProviderUid)
                {
                    this.ValidateData(SignerProviderEPCSInfo);
                }

                // One entry, keyed by the signer's uid. Only the first element of the returned
                // list is used, so one signed element is expected.
                System.Collections.Generic.Dictionary<System.Guid, string> signerDataValue = new System.Collections.Generic.Dictionary<System.Guid, string>();
                signerDataValue.Add(SignerProviderEPCSInfo.ProviderUid, this.SignerDataValue);

                System.Xml.Linq.XElement returnValue = this.SignTwoFactorAuthentication(signerDataValue)[0];
                // The Signed audit is written only after signing succeeds; if that write throws,
                // the general catch records FailSign.
                AuditEntry(AuditLabel, EPCSNet.AuditSubTypeEnum.Signed.ToString(), string.Empty);
                return returnValue;
            }
            catch (EPCSNetPRMLoginException lex)
            {
                AuditEntry(AuditLabel, EPCSNet.AuditSubTypeEnum.FailPRMLogin.ToString(), lex.Message);
                throw lex;
            }
            catch (EPCSNetTFALoginException tfaex)
            {
                AuditEntry(AuditLabel, EPCSNet.AuditSubTypeEnum.FailTFALogin.ToString(), tfaex.Message);
                throw tfaex;
            }
            catch (System.Exception ex)
            {
                AuditEntry(AuditLabel, EPCSNet.AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to sign: " + ex.Message);
                throw ex;
            }
        }

        protected override string AuditLabel
        {
            get
            {
                return "AmendEPCSVouch";
            }
        }

        /// <summary>
        /// Audits are attributed to the signer, not the target; the target's uid appears only
        /// inside AuditData.
        /// </summary>
        protected override System.Guid AuditProviderUid
        {
            get
            {
                return this.SignerProviderEPCSInfo.ProviderUid;
            }
        }

        /// <summary>
        /// Amend audits carry no visit or patient, so both values are Guid.Empty.
        /// </summary>
        protected override System.Guid AuditVisitUid
        {
            get
            {
                return System.Guid.Empty;
            }
        }

        protected override System.Guid AuditPatientUid
        {
            get
            {
                return System.Guid.Empty;
            }
        }

        /// <summary>
        /// Builds a results/eRxAudit document. The inner EPCS document lists the target under
        /// Provider and the signer under Vouch. It is stored as serialized text in AuditData, so
        /// its markup is escaped rather than nested. A null or empty signer DigitalSignatureXML is
        /// written as an empty element.
        /// </summary>
        protected override System.Xml.Linq.XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails)
        {
            // UTC time, later formatted with the current culture's short date and short time
            // patterns, so the reported text varies by locale.
            System.DateTime now = System.DateTime.UtcNow;
            System.Xml.Linq.XDocument auditData = System.Xml.Linq.XDocument.Parse("<EPCS/>");
            auditData.Root.Add(new System.Xml.Linq.XElement("Details", AuditDetails));
            auditData.Root.Add(new System.Xml.Linq.XElement("TransmitStatus", string.Empty));
            auditData.Root.Add(new System.Xml.Linq.XElement("PinType", this.PinType.ToString()));
            auditData.Root.Add(new System.Xml.Linq.XElement("Provider", new System.Xml.Linq.XElement("ProviderUid", this._targetProviderEPCS.ProviderUid.ToString()),
                                                                        new System.Xml.Linq.XElement("LastName", this._targetProviderEPCS.LastName),
                                                                        new System.Xml.Linq.XElement("FirstName", this._targetProviderEPCS.FirstName),
                                                                        new System.Xml.Linq.XElement("AuthenticationUserName", this.AmendAuthenticationUserName),
                                                                        new System.Xml.Linq.XElement("DEA", this._targetProviderEPCS.DEA),
                                                                        new System.Xml.Linq.XElement("DigitalSignature", string.IsNullOrEmpty(this.SignerProviderEPCSInfo.DigitalSignatureXML) ? string.Empty : this.SignerProviderEPCSInfo.DigitalSignatureXML)));

            auditData.Root.Add(new System.Xml.Linq.XElement("Vouch", new System.Xml.Linq.XElement("ProviderUid", this.SignerProviderEPCSInfo.ProviderUid.ToString()),
                                                                     new System.Xml.Linq.XElement("LastName", this.SignerProviderEPCSInfo.LastName),
                                                                     new System.Xml.Linq.XElement("FirstName", this.SignerProviderEPCSInfo.FirstName),
                                                                     new System.Xml.Linq.XElement("AuthenticationUserName", this.SignerProviderEPCSInfo.AuthenticationUserName),
                                                                     new System.Xml.Linq.XElement("DEA", this.SignerProviderEPCSInfo.DEA)));

            System.Xml.Linq.XDocument eRxResult = System.Xml.Linq.XDocument.Parse("<results/>");
            eRxResult.Root.Add(new System.Xml.Linq.XElement("eRxAudit",
                                                            new System.Xml.Linq.XElement("AuditType", AuditType),
                                                            new System.Xml.Linq.XElement("AuditSubType", AuditSubType),
                                                            new System.Xml.Linq.XElement("UserName", this.LoggedOnUserName),
                                                            new System.Xml.Linq.XElement("Domain", this.LoggedOnUserDomain),
                                                            new System.Xml.Linq.XElement("Workstation", this.LoggedOnUserWorkstation),
                                                            new System.Xml.Linq.XElement("UserPRMUid", this.UserPRMUid.ToString()),
                                                            new System.Xml.Linq.XElement("UserPRMUserName", this.UserPRMUserName),
                                                            new System.Xml.Linq.XElement("SignerUserName", this.SignerUserName),
                                                            new System.Xml.Linq.XElement("ProviderUid", this.AuditProviderUid),
                                                            new System.Xml.Linq.XElement("CustomerNumber", this.CustomerNumber),
                                                            new System.Xml.Linq.XElement("SigningInstance", this.SigningInstance),
                                                            new System.Xml.Linq.XElement("ReportedDateTime", now.ToShortDateString() + " " + now.ToShortTimeString()),
                                                            new System.Xml.Linq.XElement("AuditData", auditData.ToString())));
            return eRxResult;
        }

        protected override string HTMLDisplayTitle
        {
            get { return "Vouch Signature for Amend EPCS"; }
        }

        protected override string HTMLDisplayNotice
        {
            get { return string.Empty; }
        }
    }
}
