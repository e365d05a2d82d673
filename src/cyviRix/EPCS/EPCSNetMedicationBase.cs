/*
 * Prepares, validates, signs and audits a batch of controlled-substance prescriptions for one
 * signing provider. Callers supply the medication records at construction, then tick individual
 * records ready through ClickCheckBoxMarkReadyEPCS. That fills the ready set read by the
 * ready-list property, the audit identity properties, ChallengeText and SignEPCSMedications.
 * Signing validates every ready record and builds each one's concatenated data string with
 * MedicationDataValue. It passes those strings to SignTwoFactorAuthentication, writes each
 * returned signature XML back onto its record, and re-verifies it against freshly rebuilt data.
 * Each stage records an audit entry whose body AuditEntryEPCS builds as one eRxAudit element per
 * medication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using cyviRix.Prm.BusinessObject;
using cyviRix.FrameworkBO.Services.NCPDP;
using cyviRix.Framework.Xml;
using cyviRix.Framework.Context;
using Neo.Core;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Supplies the medication list, the ready set and the signing steps, and overrides the audit
    /// identity, audit body and HTML text members declared on EPCSNet; concrete subclasses build on
    /// SignEPCSMedications and Finish.
    /// </summary>
    public abstract class EPCSNetMedicationBase : EPCSNet
    {
        #region Class Properties (and list property methods)

        /// <summary>
        /// Flat record of one prescription as it will be signed. Its string fields feed
        /// MedicationDataValue and AuditMedicationXML, and SignEPCSMedications writes
        /// DigitalSignatureXML back onto the same instance.
        /// </summary>
        public class EPCSMedicationInfo
        {
            /// <summary>
            /// Used by the Provider and Pharmacy lookups below and by the constructor to resolve
            /// the signer's user name, so it must be set on at least the first record.
            /// </summary>
            public ObjectContext Context { get; set; }
            public Guid ProviderUid { get; set; }
            public Guid ServiceSiteUid { get; set; }
            public Guid PharmacyUid { get; set; }
            public Guid PatientUid { get; set; }
            public Guid VisitId { get; set; }
            /// <summary>
            /// Key that ties a record to the ready set, the signing dictionaries, the
            /// SignatureObjectUid in returned signature XML and the HTML checkbox id;
            /// SignEPCSMedications fails if two ready records share it.
            /// </summary>
            public Guid RelVisitMedicationId { get; set; }
            /// <summary>
            /// Null until signed; once set it must hold a DigitalSignature element with
            /// DigestValue, SignatureValue and X509Data children, which ValidateMedicationSignature
            /// and the three properties below read.
            /// </summary>
            public string DigitalSignatureXML { get; set; }

            public bool eRxRefillAccept { get; set; }
            public int medid { get; set; }
            public string ndc { get; set; }
            /// <summary>
            /// ValidateData switches on this value, accepting only "2" to "5";
            /// ControlledScheduleTag below is only copied into the audit XML.
            /// </summary>
            public string ScheduleEPCS { get; set; }

            public string ControlledScheduleTag { get; set; }

            public string PrescriberDEANumber { get; set; }
            public string PrescriberSocialSecurity { get; set; }
            public string PrescriberLastName { get; set; }
            public string PrescriberFirstName { get; set; }
            public string PrescriberAddressLine1 { get; set; }
            public string PrescriberAddressLine2 { get; set; }
            public string PrescriberCity { get; set; }
            public string PrescriberState { get; set; }
            public string PrescriberZipCode { get; set; }



            public string PatientLastName { get; set; }
            public string PatientFirstName { get; set; }
            public string PatientAddressLine1 { get; set; }
            public string PatientAddressLine2 { get; set; }
            public string PatientCity { get; set; }
            public string PatientState { get; set; }
            public string PatientZipCode { get; set; }

            public string DrugDescription { get; set; }
            public string DrugStrength { get; set; }
            public string Quantity { get; set; }
            public string PatientInstructions { get; set; }
            public string RefillQualifier { get; set; }
            /// <summary>
            /// Null is rejected by ValidateData for every accepted schedule; when null,
            /// MedicationDataValue appends nothing for it.
            /// </summary>
            public int? RefillQuantity { get; set; }
            public string WrittenDate { get; set; }
            public string EarliestFillDate { get; set; }
            public string PharmacyNotes { get; set; }
            /// <summary>
            /// Set only through SetNotesMove; when true, pharmacy notes are folded into the
            /// directions in both the signed data string and the audit XML.
            /// </summary>
            public bool NotesMove { get; set; }
            /// <summary>
            /// Set only through SetNotesFree; when true, and NotesMove is false, pharmacy notes are
            /// left out of the signed data and the audit FillInstructions.
            /// </summary>
            public bool NotesFree { get; set; }

            public Provider Provider
            {
                get
                {
                    // Creates a factory and looks the provider up again on every access, so each
                    // read in ValidateData, MedicationDataValue and AuditMedicationXML is a
                    // separate lookup.
                    return (new ProviderFactory(Context)).FindObject(ProviderUid);
                }
            }
            public ListPharmacy Pharmacy
            {
                get
                {
                    // Also a fresh lookup per access; ValidateData and AuditMedicationXML reach
                    // MasterPharmacy through it.
                    return (new ListPharmacyFactory(Context)).FindObject(PharmacyUid);
                }
            }
            public string DigitalSignatureDigestValue
            {
                get
                {
                    // Null here means unsigned, while a signed document lacking the element yields
                    // an empty string from the fallback argument below.
                    if (string.IsNullOrEmpty(this.DigitalSignatureXML))
                    {
                        return null;
                    }
                    // Parses the whole signature XML on each call; the two properties below repeat
                    // the same pattern for their own element.
                    return XUtil.GetElementValue<string>(XDocument.Parse(this.DigitalSignatureXML), "//DigitalSignature/DigestValue", string.Empty);
                }
            }
            public string DigitalSignatureSignatureValue
            {
                get
                {
                    if (string.IsNullOrEmpty(this.DigitalSignatureXML))
                    {
                        return null;
                    }
                    return XUtil.GetElementValue<string>(XDocument.Parse(this.DigitalSignatureXML), "//DigitalSignature/SignatureValue", string.Empty);
                }
            }
            public string DigitalSignatureX509Data
            {
                get
                {
                    if (string.IsNullOrEmpty(this.DigitalSignatureXML))
                    {
                        return null;
                    }
                    return XUtil.GetElementValue<string>(XDocument.Parse(this.DigitalSignatureXML), "//DigitalSignature/X509Data", string.Empty);
                }
            }

        }

        /// <summary>
        /// The records handed to the constructor; the same instances are flagged by SetNotesMove
        /// and SetNotesFree and receive their signatures, so callers holding them see those
        /// changes.
        /// </summary>
        protected List<EPCSMedicationInfo> _epcsMedicationInfoList;
        /// <summary>
        /// Builds a new list on every read, keeping the constructor's order and skipping ready ids
        /// that match no record; ChallengeText, signing and the audit properties rely on that
        /// order, since the first ready record supplies visit and patient.
        /// </summary>
        protected List<EPCSMedicationInfo> EPCSMedicationInfoMarkedReadyList
        {
            get
            {
                List<EPCSMedicationInfo> retVal = new List<EPCSMedicationInfo>();
                foreach (EPCSMedicationInfo epcsInfo in _epcsMedicationInfoList)
                {
                    if (_markedReadyList.Contains(epcsInfo.RelVisitMedicationId))
                    {
                        retVal.Add(epcsInfo);
                    }
                }
               return retVal;
            }
        }
        /// <summary>
        /// Plain membership test on the ready set.
        /// </summary>
        public bool MedicationsMarkedReadyContains(Guid relVisitMedicationUid)
        {
            return _markedReadyList.Contains(relVisitMedicationUid);
        }
        /// <summary>
        /// Returns false as soon as one record is both ready and in the given list; an empty list,
        /// or one whose ids match no record, yields true.
        /// </summary>
        public bool MedicationsMarkedReadyNone(List<Guid> ePrescribeEPCSList)
        {
            foreach (EPCSMedicationInfo _epcsMedicationInfo in _epcsMedicationInfoList)
            {
                if (_markedReadyList.Contains(_epcsMedicationInfo.RelVisitMedicationId) && ePrescribeEPCSList.Contains(_epcsMedicationInfo.RelVisitMedicationId))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false when any record in the given list is not ready; like the method above it
        /// yields true for an empty list, so both can be true at once.
        /// </summary>
        public bool MedicationsMarkedReadyAll(List<Guid> ePrescribeEPCSList)
        {
            foreach (EPCSMedicationInfo _epcsMedicationInfo in _epcsMedicationInfoList)
            {
                if (!_markedReadyList.Contains(_epcsMedicationInfo.RelVisitMedicationId) && ePrescribeEPCSList.Contains(_epcsMedicationInfo.RelVisitMedicationId))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion Class Properties (and list property methods)

        #region Instance Variables

        /// <summary>
        /// Resolved once in the constructor from the first record's provider and written to every
        /// audit entry as SignerUserName.
        /// </summary>
        private string _providerUserName = string.Empty;

        /// <summary>
        /// Ids ticked ready; ClickCheckBoxMarkReadyEPCS keeps it free of duplicates, and it starts
        /// empty, so nothing is signed until a record is ticked.
        /// </summary>
        private List<Guid> _markedReadyList = new List<Guid>();

        #endregion Instance Variables

        #region Instance Constructor

        /// <summary>
        /// The first record supplies both the signing provider and the user name, so the list must
        /// not be empty (the indexer throws otherwise); later records are checked against that
        /// provider only when signed, in ValidateData.
        /// </summary>
        public EPCSNetMedicationBase(PRMServerContext serverContext, string customerNumber, string signingInstance,
          AppService.Core.Models.EPCS.PinTypeEnum pinType, string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation, Guid userPRMUid,
          List<EPCSMedicationInfo> epcsMedicationInfoList)
          : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, GetProviderEPCS(epcsMedicationInfoList))
        {
            _providerUserName = EPCSNet.GetUserName(epcsMedicationInfoList[0].Context, epcsMedicationInfoList[0].ProviderUid);

            // Stores the caller's list itself, not a copy.
            _epcsMedicationInfoList = epcsMedicationInfoList;
        }

        /// <summary>
        /// Static because it runs inside the base constructor call, before this instance exists; it
        /// takes the provider from the first record only.
        /// </summary>
        private static ProviderEPCSInfo GetProviderEPCS(List<EPCSMedicationInfo> epcsMedicationInfoList)
        {
            Provider provider = epcsMedicationInfoList[0].Provider;

            return EPCSNet.GetProviderEPCS(provider);
        }
        #endregion Instance Constructor

        ///<summary>
        /// Make sure Medication data meets expectations of our configuration
        ///</summary>
        private void ValidateData(EPCSMedicationInfo rvm)
        {
            // Most failures below share this message, and the data checks append the missing field
            // so the user can see what to fill in.
            string exceptionBlurb = "Invalid request for signing medication";

            // AuditVisitUid is the VisitId of the first ready record, so every ready record must
            // belong to that same visit.
            if (rvm.VisitId != this.AuditVisitUid)
            {
                // This check is redundant with the one below, as long as there is only one ServiceSite in the signed transaction
                throw new EPCSNetSignatureException(exceptionBlurb);
            }

            // Each record's provider must match the signer chosen from the first record at
            // construction.
            if (rvm.ProviderUid != this.SignerProviderEPCSInfo.ProviderUid)
            {
                throw new EPCSNetSignatureException(exceptionBlurb);
            }

            // Directory entry for this provider at the record's service site; the DEA, name and
            // address checks below read it, not the record's Prescriber fields.
            ProviderDirectory providerDirectory = ProviderDirectory.GetProviderDirectory(rvm.Provider, rvm.ServiceSiteUid);
            if (providerDirectory == null)
            {
                throw new EPCSNetSignatureException(exceptionBlurb);
            }
            if (providerDirectory.ProviderUid != this.SignerProviderEPCSInfo.ProviderUid)
            {
                // This check is redundant with the one above
                throw new EPCSNetSignatureException(exceptionBlurb);
            }

            // The site entry itself must be enabled for controlled-substance prescribing, in
            // addition to the provider-level check that follows.
            if (!providerDirectory.IsEPCSEnabled)
            {
                throw new EPCSNetSignatureException(exceptionBlurb);
            }

            // On failure the message carries the base class's explanation of why the provider's
            // EPCS enablement did not verify.
            if (!EPCSNet.ValidateSignatureEnableEPCS(this.SignerProviderEPCSInfo, _serverContext))
            {
                throw new EPCSNetSignatureException("Unable to verify Provider has signed for EPCS capability: " + EPCSNet.ExplainSignatureEnableEPCS(this.SignerProviderEPCSInfo, _serverContext));
            }

            if (string.IsNullOrEmpty(providerDirectory.DEANumber))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have a DEA Number specified for the given SPI.");
            }
            if (string.IsNullOrEmpty(providerDirectory.LastName))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have a Last Name specified for the given SPI.");
            }
            if (string.IsNullOrEmpty(providerDirectory.FirstName))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have a First Name specified for the given SPI.");
            }
            if (string.IsNullOrEmpty(providerDirectory.Address.Address1))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have an Address Line #1 specified for the given SPI.");
            }
            if (string.IsNullOrEmpty(providerDirectory.Address.City))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have a City specified for the given SPI.");
            }
            if (string.IsNullOrEmpty(providerDirectory.Address.State))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have a State specified for the given SPI.");
            }
            if (string.IsNullOrEmpty(providerDirectory.Address.Zip))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Provider must have a Zip specified for the given SPI.");
            }

            if (string.IsNullOrEmpty(rvm.PatientLastName))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Patient must have a Last Name specified.");
            }
            if (string.IsNullOrEmpty(rvm.PatientFirstName))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Patient must have a First Name specified.");
            }
            if (string.IsNullOrEmpty(rvm.PatientAddressLine1))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Patient must have an Address Line #1 specified.");
            }
            if (string.IsNullOrEmpty(rvm.PatientCity))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Patient must have a City specified.");
            }
            if (string.IsNullOrEmpty(rvm.PatientState))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Patient must have a State specified.");
            }
            if (string.IsNullOrEmpty(rvm.PatientZipCode))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Patient must have a Zip specified.");
            }

            // Reaches MasterPharmacy through a fresh Pharmacy lookup; the target pharmacy must
            // accept controlled-substance prescriptions.
            if (!rvm.Pharmacy.MasterPharmacy.IsEPCSPharmacy)
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Pharmacy is not set up to receive EPCS.");
            }

            if (string.IsNullOrEmpty(rvm.DrugDescription))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Medication must have a Name specified.");
            }

            // Only presence is checked; Quantity is a string and its contents are not parsed.
            if (string.IsNullOrEmpty(rvm.Quantity))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Medication must have a Quantity specified.");
            }
            if (string.IsNullOrEmpty(rvm.PatientInstructions))
            {
                throw new EPCSNetSignatureException(exceptionBlurb + ".  Medication must have a Directions specified.");
            }

            string scheduleTag = rvm.ScheduleEPCS;

            // Any value outside "1" to "5", including null or an empty string, falls to the
            // default branch and is rejected.
            switch (scheduleTag)
            {
                case "1":
                    throw new EPCSNetSignatureException(exceptionBlurb + ".  Schedule I drugs can not be ePrescribed.");
                case "2":
                    // Schedule II needs a refill count and rejects any count above zero; for
                    // example 0 passes and 1 throws.
                    if ((!rvm.RefillQuantity.HasValue) || rvm.RefillQuantity.Value > 0)
                    {
                        throw new EPCSNetSignatureException(exceptionBlurb + ".  Refills not allowed on Schedule II drugs.");
                    }
                    break;
                case "3":
                    // Schedules III to V allow at most five refills: 5 passes, 6 throws, and a
                    // missing count throws as well.
                    if ((!rvm.RefillQuantity.HasValue) || rvm.RefillQuantity.Value > 5)
                    {
                        throw new EPCSNetSignatureException(exceptionBlurb + ".  Maximum refills of 5 exceeded for Schedule III drug (6 total dispenses allowed).");
                    }
                    break;
                case "4":
                    if ((!rvm.RefillQuantity.HasValue) || rvm.RefillQuantity.Value > 5)
                    {
                        throw new EPCSNetSignatureException(exceptionBlurb + ".  Maximum refills of 5 exceeded for Schedule IV drug (6 total dispenses allowed).");
                    }
                    break;
                case "5":
                    if ((!rvm.RefillQuantity.HasValue) || rvm.RefillQuantity.Value > 5)
                    {
                        throw new EPCSNetSignatureException(exceptionBlurb + ".  Maximum refills of 5 exceeded for Schedule V drug (6 total dispenses allowed).");
                    }
                    break;
                default:
                    throw new EPCSNetSignatureException(exceptionBlurb + ".  Unknown DEA Schedule Drug can not be ePrescribed.");
            }
        }
        /// <summary>
        /// Builds the exact string that is hashed and signed, and ValidateMedicationSignature
        /// rebuilds it to compare. Fields are joined with no separators in a fixed order, so
        /// reordering, adding or changing any step makes every existing signature fail
        /// verification.
        /// </summary>
        public static string MedicationDataValue(EPCSMedicationInfo rvm)
        {
            PrescribeService prescribeService = new PrescribeService();

            ProviderDirectory providerDirectory = ProviderDirectory.GetProviderDirectory(rvm.Provider, rvm.ServiceSiteUid);

            StringBuilder sb = new StringBuilder();

            // Each field goes through Scrub before it is joined, so the text that is signed is the
            // scrubbed text.
            sb.Append(prescribeService.Scrub(rvm.PrescriberDEANumber));
            sb.Append(prescribeService.Scrub(rvm.PrescriberSocialSecurity));
            sb.Append(prescribeService.Scrub(rvm.PrescriberLastName));
            sb.Append(prescribeService.Scrub(rvm.PrescriberFirstName));
            sb.Append(prescribeService.Scrub(rvm.PrescriberAddressLine1));
            sb.Append(prescribeService.Scrub(rvm.PrescriberAddressLine2));
            sb.Append(prescribeService.Scrub(rvm.PrescriberCity));
            sb.Append(prescribeService.Scrub(rvm.PrescriberState));
            // Dashes may be swapped out for blank spaces downstream, strip them off
            sb.Append(prescribeService.Scrub(rvm.PrescriberZipCode?.Replace("-", "")));

            sb.Append(prescribeService.Scrub(rvm.PatientLastName));
            sb.Append(prescribeService.Scrub(rvm.PatientFirstName));
            sb.Append(prescribeService.Scrub(rvm.PatientAddressLine1));
            sb.Append(prescribeService.Scrub(rvm.PatientAddressLine2));
            sb.Append(prescribeService.Scrub(rvm.PatientCity));
            sb.Append(prescribeService.Scrub(rvm.PatientState));
            // Dashes may be swapped out for blank spaces downstream
            sb.Append(prescribeService.Scrub(rvm.PatientZipCode?.Replace("-", "")));

            // The drug description is appended as stored, without Scrub.
            sb.Append(rvm.DrugDescription); //  I think they wanted this already scrubbed, per Issue # 15116
            sb.Append(prescribeService.Scrub(rvm.DrugStrength));
            sb.Append(prescribeService.Scrub(rvm.Quantity));

            // With NotesMove the scrubbed pharmacy notes join the directions after one space,
            // matching the Directions element that AuditMedicationXML writes.
            string patientInstructions = prescribeService.Scrub(rvm.PatientInstructions);
            if (rvm.NotesMove)  // If you use this method, then also set NOTES to empty in service setup.
            { 
                // issue 4381: Also could stop expanding Notes in second PrescriptionNotes element in the Support setup
                patientInstructions += " " + prescribeService.Scrub(rvm.PharmacyNotes);
            }
            sb.Append(patientInstructions);

            sb.Append(prescribeService.Scrub(rvm.WrittenDate));
            sb.Append(prescribeService.Scrub(rvm.EarliestFillDate));
            sb.Append(prescribeService.Scrub(rvm.RefillQualifier));
            // Appended unscrubbed; a value of 0 adds "0", while null adds nothing.
            sb.Append(rvm.RefillQuantity);
            // Pharmacy notes land at the end only when neither flag is set, so each record
            // includes them at most once.
            if (!rvm.NotesFree && !rvm.NotesMove)
            { 
                // issue 4381: Also could just have the provider notes in the Support setup for PrescriptionNotes
                sb.Append(prescribeService.Scrub(rvm.PharmacyNotes));
            }

            string dataValue = sb.ToString();

            // Guards against signing an empty payload; the exception carries no field detail.
            if (string.IsNullOrEmpty(dataValue))
            { 
                // Don't expect this to ever happen.  But been wrong before... but only one running DEA-check instance probably, so price to pay
                throw new EPCSNetSignatureException("Invalid Digest Value");
            }

            return dataValue;
        }
        /// <summary>
        /// Summary the signer is asked to confirm. For two ready records it reads "Rx for " plus
        /// the first record's patient first and last name, a colon, then both drug descriptions
        /// separated by ", "; with none ready it returns an empty string.
        /// </summary>
        public override string ChallengeText()
        {
            StringBuilder sb = new StringBuilder();

            bool first = true;
            // Patient name comes only from the first ready record; the rest add just their drug
            // description.
            foreach(EPCSMedicationInfo epcsMedicationInfo in this.EPCSMedicationInfoMarkedReadyList)
            {
                if (first)
                {
                    sb.Append("Rx for " + epcsMedicationInfo.PatientFirstName + " " + epcsMedicationInfo.PatientLastName + ": ");
                }
                else
                {
                    sb.Append(", ");
                }

                sb.Append(epcsMedicationInfo.DrugDescription);

                first = false;
            }

            return sb.ToString();
        }
        /// <summary>
        /// Signs every ready record and returns signature XML keyed by RelVisitMedicationId. Order
        /// matters: every record is validated before any signing, the Ready audit precedes signing,
        /// and the Signed audit is written only once every signature has been matched and verified.
        /// </summary>
        protected Dictionary<Guid, string> SignEPCSMedications()
        {
            try
            {
                // Records awaiting a matching signature; entries are removed as signatures arrive,
                // so whatever remains afterwards lacked a signature.
                Dictionary<Guid, EPCSMedicationInfo> epcsMedicationInfoDictionary = new Dictionary<Guid, EPCSMedicationInfo>();

                // Payload handed to the signer: one data string per record id.
                Dictionary<Guid, string> dataValueDictionary = new Dictionary<Guid, string>();

                Dictionary<Guid, string> outputDictionary = new Dictionary<Guid, string>();

                // Validate before signing
                foreach (EPCSMedicationInfo epcsMedicationInfo in this.EPCSMedicationInfoMarkedReadyList)
                {
                    // The first invalid record throws, so nothing is signed unless the whole ready
                    // batch passes.
                    this.ValidateData(epcsMedicationInfo);

                    // Dictionary.Add throws on a repeated RelVisitMedicationId, which the general
                    // catch audits as FailSign.
                    dataValueDictionary.Add(epcsMedicationInfo.RelVisitMedicationId, MedicationDataValue(epcsMedicationInfo));
                    epcsMedicationInfoDictionary.Add(epcsMedicationInfo.RelVisitMedicationId, epcsMedicationInfo);
                }

                // Reached when nothing is marked ready.
                if (epcsMedicationInfoDictionary.Count == 0)
                {
                    throw new EPCSNetSignatureException("No medications marked ready to prescribe");
                }

                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.Ready.ToString(), string.Empty);


                // Sign XML with the above provider keyName
                DeviceAuthenticationUserName(SignerProviderEPCSInfo);
                // The returned elements are matched back to records by their SignatureObjectUid,
                // not by position.
                XElement[] xmlElements = this.SignTwoFactorAuthentication(dataValueDictionary).ToArray();

                // Copying back to Medication Object the signature

                foreach (XElement xml in xmlElements)
                {
                    // An element lacking the id yields Guid.Empty, which matches no record and
                    // fails the lookup below.
                    Guid signatureObjectUid = XUtil.GetElementValue(xml, "SignatureObjectUid", Guid.Empty);
                    // Also catches a second element for an id already handled, because that id was
                    // removed on the first pass.
                    if (!epcsMedicationInfoDictionary.ContainsKey(signatureObjectUid))
                    {
                        throw new EPCSNetSignatureException("Internal error looking up identifier");
                    }

                    // Writes the signature onto the caller's own record, so it stays attached even
                    // if a later check throws.
                    epcsMedicationInfoDictionary[signatureObjectUid].DigitalSignatureXML = xml.ToString();

                    // Re-checks the signature just returned against the record's current data
                    // before accepting it.
                    if (!ValidateMedicationSignature(epcsMedicationInfoDictionary[signatureObjectUid], _serverContext))
                    {
                        throw new EPCSNetSignatureException("Error validating medication signature");
                    }

                    outputDictionary.Add(signatureObjectUid, epcsMedicationInfoDictionary[signatureObjectUid].DigitalSignatureXML);

                    epcsMedicationInfoDictionary.Remove(signatureObjectUid);
                }

                // A record left here received no signature, so the batch is rejected rather than
                // returned partly signed.
                if (epcsMedicationInfoDictionary.Count > 0)
                {
                    throw new EPCSNetSignatureException("Internal error looking up identifier");
                }

                // This audit runs after the signatures are stored, so its medication XML includes
                // the digest, signature and public key.
                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.Signed.ToString(), string.Empty);

                return outputDictionary;
            }
            catch (EPCSNetPRMLoginException ne)
            {
                // The two login failures are caught before the general handler so they are audited
                // under their own subtypes; each handler rethrows after auditing.
                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.FailPRMLogin.ToString(), ne.Message);
                throw ne;
            }
            catch (EPCSNetTFALoginException ne)
            {
                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.FailTFALogin.ToString(), ne.Message);
                throw ne;
            }
            catch (Exception ex)
            {
                // Everything else, including validation errors and duplicate ids, is audited as
                // FailSign with the full exception message.
                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to mark ready/sign: " + EPCSNet.GetFullExceptionMessage(ex));
                throw ex;
            }
        }
        #region ExternalLogic
        /// <summary>
        /// Resets the flag on every record: ids in the list get true, all others false, and a null
        /// list clears every record.
        /// </summary>
        public void SetNotesMove(List<Guid>rvmNotesMoveList)
        {
            foreach (EPCSMedicationInfo epcsMedicationInfo in _epcsMedicationInfoList)
            {
                if (rvmNotesMoveList != null && rvmNotesMoveList.Contains(epcsMedicationInfo.RelVisitMedicationId))
                {
                    epcsMedicationInfo.NotesMove = true;
                }
                else
                {
                    epcsMedicationInfo.NotesMove = false;
                }
            }
        }
        /// <summary>
        /// Same reset rule as SetNotesMove; the two flags are set separately and
        /// MedicationDataValue gives NotesMove precedence when both are true.
        /// </summary>
        public void SetNotesFree(List<Guid> rvmNotesFreeList)
        {
            foreach (EPCSMedicationInfo epcsMedicationInfo in _epcsMedicationInfoList)
            {
                if (rvmNotesFreeList != null && rvmNotesFreeList.Contains(epcsMedicationInfo.RelVisitMedicationId))
                {
                    epcsMedicationInfo.NotesFree = true;
                }
                else
                {
                    epcsMedicationInfo.NotesFree = false;
                }
            }
        }
        #endregion ExternalLogic
        /// <summary>
        /// Returns false rather than throwing when any of the three signature parts is missing.
        /// XDocument.Parse still throws on malformed XML. verifyDateTime is passed unchanged to
        /// both VerifySignature calls.
        /// </summary>
        public static bool ValidateMedicationSignature(EPCSMedicationInfo rvm, PRMServerContext serverContext, bool verifyDateTime = true)
        {
            if (string.IsNullOrEmpty(rvm.DigitalSignatureXML))
            {
                return false;
            }

            XDocument doc = XDocument.Parse(rvm.DigitalSignatureXML);

            string x509Data = XUtil.GetElementValue<string>(doc, "//DigitalSignature/X509Data", string.Empty);
            if (string.IsNullOrEmpty(x509Data))
            {
                return false;
            }
            string signatureValue = XUtil.GetElementValue<string>(doc, "//DigitalSignature/SignatureValue", string.Empty);
            if (string.IsNullOrEmpty(signatureValue))
            {
                return false;
            }
            string digestValue = XUtil.GetElementValue<string>(doc, "//DigitalSignature/DigestValue", string.Empty);
            if (string.IsNullOrEmpty(digestValue))
            {
                return false;
            }

            // First confirms the stored digest was signed by the stored key and signature value.
            if (!VerifySignature(digestValue, x509Data, signatureValue, serverContext, verifyDateTime))
            {
                return false;
            }

            // Verify outputs match, let change in object be detected
            if (!VerifySignature(
              HashValue(MedicationDataValue(rvm))
              , x509Data
              , signatureValue, serverContext, verifyDateTime))
            {
                // The second check hashes a freshly rebuilt data string, so editing any signed
                // field after signing, or changing the notes flags, makes this fail even though
                // the stored digest still verifies.
                return false;
            }

            return true;
        }
        /// <summary>
        /// Records the Queued audit and reports success. If writing that audit fails it records
        /// FailQueued with the message and rethrows.
        /// </summary>
        public override bool Finish()
        {
            try
            {
                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.Queued.ToString(), string.Empty);

                return true;
            }
            catch (Exception ex)
            {
                this.AuditEntry(this.AuditLabel, AuditSubTypeEnum.FailQueued.ToString(), "Failure in writing Audit: " + ex.Message);
                throw ex;
            }
        }
        #region AuditEntry()
        /// <summary>
        /// Passed as the audit type in every AuditEntry call in this class.
        /// </summary>
        protected override string AuditLabel
        {
            get
            {
                return "Medication";
            }
        }
        protected override Guid AuditProviderUid
        {
            get
            {
                // Always the signer chosen at construction, not taken from individual records.
                return this.SignerProviderEPCSInfo.ProviderUid;
            }
        }
        /// <summary>
        /// Taken from the first ready record; ValidateData compares every record against it, and
        /// Guid.Empty results when nothing is ready.
        /// </summary>
        protected override Guid AuditVisitUid
        {
            get
            {
                if (this.EPCSMedicationInfoMarkedReadyList == null || this.EPCSMedicationInfoMarkedReadyList.Count == 0)
                {
                    return Guid.Empty;
                }
                return this.EPCSMedicationInfoMarkedReadyList[0].VisitId;
            }
        }
        /// <summary>
        /// Same rule as AuditVisitUid: first ready record's patient, or Guid.Empty when nothing is
        /// ready.
        /// </summary>
        protected override Guid AuditPatientUid
        {
            get
            {
                if (this.EPCSMedicationInfoMarkedReadyList == null || this.EPCSMedicationInfoMarkedReadyList.Count == 0)
                {
                    return Guid.Empty;
                }
                return this.EPCSMedicationInfoMarkedReadyList[0].PatientUid;
            }
        }
        /// <summary>
        /// Builds one eRxAudit element per medication under a results root. Each element carries
        /// the signer, the logged-on user, ids and codes, plus an EPCS document serialized to text
        /// in AuditData.
        /// </summary>
        protected override XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails)
        {
            // Captured once so every entry in the same call shares one timestamp; it is UTC but
            // formatted with the current culture's short date and time patterns.
            DateTime reportedDateTime = DateTime.UtcNow;

            XDocument auditContainer = XDocument.Parse("<results/>");

            // A Review audit covers every record passed to the constructor; every other subtype
            // covers only the ready records.
            foreach (EPCSMedicationInfo epcsMedicationInfo in (AuditSubType == AuditSubTypeEnum.Review.ToString() ? this._epcsMedicationInfoList : this.EPCSMedicationInfoMarkedReadyList))
            {
                XDocument auditData = XDocument.Parse("<EPCS/>");

                // Provider details come from the signer's EPCS info, not from each record.
                auditData.Root.Add(
                  new XElement("Details", AuditDetails)
                  , new XElement("TransmitStatus", string.Empty)
                  , new XElement("PinType", PinType.ToString())
                  , new XElement("Provider"
                    , new XElement("ProviderUid", this.SignerProviderEPCSInfo.ProviderUid.ToString())
                    , new XElement("LastName", this.SignerProviderEPCSInfo.LastName)
                    , new XElement("FirstName", this.SignerProviderEPCSInfo.FirstName)
                    , new XElement("AuthenticationUserName", this.SignerProviderEPCSInfo.AuthenticationUserName)
                    , new XElement("DEA", this.SignerProviderEPCSInfo.DEA)
                    )
                  );

                // Before signing, the three signature elements in this block are empty because the
                // record's properties return null.
                auditData.Root.Add(this.AuditMedicationXML(epcsMedicationInfo));

                // AuditData holds the EPCS document as a string, so its markup is escaped as text
                // inside this element.
                auditContainer.Root.Add(new XElement("eRxAudit",
                  new XElement("AuditType", AuditType),
                  new XElement("AuditSubType", AuditSubType),
                  new XElement("UserName", this.LoggedOnUserName),
                  new XElement("Domain", this.LoggedOnUserDomain),
                  new XElement("Workstation", this.LoggedOnUserWorkstation),
                  new XElement("UserPRMUid", this.UserPRMUid.ToString()),
                  new XElement("UserPRMUserName", this.UserPRMUserName),
                  new XElement("SignerUserName", _providerUserName),
                  new XElement("ProviderUid", this.AuditProviderUid),
                  new XElement("PatientUid", epcsMedicationInfo.PatientUid),

                  new XElement("RelVisitMedicationUid", epcsMedicationInfo.RelVisitMedicationId), // Link to where Medications are stored... Supports versioning

                  new XElement("FDB_MEDID", epcsMedicationInfo.medid),
                  new XElement("NDC", epcsMedicationInfo.ndc),
                  new XElement("CustomerNumber", this.CustomerNumber),
                  new XElement("SigningInstance", this.SigningInstance),
                  new XElement("ReportedDateTime", reportedDateTime.ToShortDateString() + " " + reportedDateTime.ToShortTimeString()),
                  new XElement("AuditData", auditData.ToString())
                )
              );
            }
            return auditContainer;
        }
        /// <summary>
        /// Mixes sources. SPI, DEA and prescriber names come from the site directory entry, address
        /// fields from the record. The SSN prefers the directory's dash-free value and falls back
        /// to the record's.
        /// </summary>
        private XElement AuditMedicationXML(EPCSMedicationInfo rvm)
        {
            ProviderDirectory providerDirectory = cyviRix.Prm.BusinessObject.ProviderDirectory.GetProviderDirectory(rvm.Provider, rvm.ServiceSiteUid);

            // Directions and FillInstructions repeat MedicationDataValue's notes rules but without
            // Scrub, so they show what was signed in readable form rather than byte for byte.
            return new XElement("Medication"
                , new XElement("RelVisitMedicationUid", rvm.RelVisitMedicationId.ToString())
                , new XElement("eRxRefillAccept", rvm.eRxRefillAccept ? "1" : "0")
                , new XElement("ControlledScheduleTag", rvm.ControlledScheduleTag)
                , new XElement("DEASchedule", MedicationSIG.ScheduleTag2Code(rvm.ControlledScheduleTag))

                // Provider

                , new XElement("PrescriberSPI", providerDirectory.SPI)
                , new XElement("PrescriberDEA", providerDirectory.DEANumber)
                , new XElement("PrescriberSSN", !string.IsNullOrEmpty(providerDirectory.SocialSecurityStripDashes) ? providerDirectory.SocialSecurityStripDashes : rvm.PrescriberSocialSecurity)
                , new XElement("PrescriberLastName", providerDirectory.LastName)
                , new XElement("PrescriberFirstName", providerDirectory.FirstName)
                , new XElement("PrescriberAddress1", rvm.PrescriberAddressLine1)
                , new XElement("PrescriberAddress2", rvm.PrescriberAddressLine2)
                , new XElement("PrescriberCity", rvm.PrescriberCity)
                , new XElement("PrescriberState", rvm.PrescriberState)
                , new XElement("PrescriberZip", rvm.PrescriberZipCode)

                // Patient

                , new XElement("PatientLastName", rvm.PatientLastName)
                , new XElement("PatientFirstName", rvm.PatientFirstName)
                , new XElement("PatientAddress1", rvm.PatientAddressLine1)
                , new XElement("PatientAddress2", rvm.PatientAddressLine2)
                , new XElement("PatientCity", rvm.PatientCity)
                , new XElement("PatientState", rvm.PatientState)
                , new XElement("PatientZip", rvm.PatientZipCode)

                // Medication

                , new XElement("Name", rvm.DrugDescription)
                , new XElement("Strength", rvm.DrugStrength)
                , new XElement("Quantity", rvm.Quantity)
                , new XElement("Directions", rvm.PatientInstructions + (!rvm.NotesMove ? "" : " " + rvm.PharmacyNotes))
                , new XElement("WrittenDate", rvm.WrittenDate)

                , new XElement("EarliestFillDate", rvm.EarliestFillDate)
                , new XElement("RefillQualifier", rvm.RefillQualifier)
                , new XElement("RefillQuantity", rvm.RefillQuantity)
                , new XElement("FillInstructions", (rvm.NotesFree || rvm.NotesMove ? "" : rvm.PharmacyNotes))

                // Pharmacy

                , new XElement("NCPDP", rvm.Pharmacy.MasterPharmacy.PharmacyID)
                , new XElement("PharmacyName", rvm.Pharmacy.MasterPharmacy.Name)

                // Digital Signature info

                , new XElement("Digest", rvm.DigitalSignatureDigestValue)
                , new XElement("Signature", rvm.DigitalSignatureSignatureValue)
                , new XElement("PublicKey", rvm.DigitalSignatureX509Data)
            );
        }
        public static void AuditInbound(EPCSMedicationInfo rvm, string RequestXML, string ResponseXML
          , bool? SuccessfulNull, string SendResponse
          )
        {
        }
        #endregion AuditEntry()
        protected override string HTMLDisplayTitle
        {
            get
            {
                return "Provider Signature for Prescribing Controlled Substances";
            }
        }
        protected override string HTMLDisplayNotice
        {
            get
            {
                return "By completing the two-factor authentication protocol at this time, you are legally signing the prescription(s) and authorizing the transmission of the above information to the pharmacy for dispensing. The two-factor authentication protocol may only be completed by the practitioner whose name and DEA registration number appear above.";
            }
        }
        /// <summary>
        /// The button is required exactly when RequireWindowsAuthentication is set; HTMLLoginEnable
        /// then supplies the script that enables the checkboxes.
        /// </summary>
        protected override bool HTMLRequireButton
        {
            get
            {
                return RequireWindowsAuthentication; // set HTMLLoginEnable below to call Javascript when checkbox checked-event is fired
            }
        }
        /// <summary>
        /// Emits one JavaScript statement per record, in list order, that enables the checkbox
        /// whose id is "markReadyEPCSFlag_" followed by the record's id in default Guid format.
        /// </summary>
        protected override string HTMLLoginEnable
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (EPCSMedicationInfo epcsMedicationInfo in _epcsMedicationInfoList)
                {
                    sb.Append("document.getElementById(\"markReadyEPCSFlag_" + epcsMedicationInfo.RelVisitMedicationId.ToString() + "\").disabled=false; ");
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Adds or removes one id from the ready set based on the checkbox state; it does not check
        /// that the id belongs to a record, since the ready-list property filters unknown ids out.
        /// </summary>
        public void ClickCheckBoxMarkReadyEPCS(string rvmUid, bool isChecked)
        {
            // The Guid constructor throws on a string that is not a valid Guid.
            Guid rvmGuid = new Guid(rvmUid);
            if (isChecked)
            {
                // Skipping ids already present keeps the ready set duplicate-free, so repeated
                // check events add nothing.
                if (!_markedReadyList.Contains(rvmGuid))
                {
                    _markedReadyList.Add(rvmGuid);
                }
            }
            else
            {
                // Unchecking an id that was never added does nothing.
                if (_markedReadyList.Contains(rvmGuid))
                {
                    _markedReadyList.Remove(rvmGuid);
                }
            }
        }

    }
}
