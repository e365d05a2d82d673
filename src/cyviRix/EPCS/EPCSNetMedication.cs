/*
 * Turns visit medication records into the medication info records the base class signs, and writes
 * the resulting signatures back onto those records. Each constructor converts the whole entity
 * list before the base constructor runs and also keeps the entity list itself. Later steps match
 * info records back to entities by RelVisitMedicationUid. Sign asks the base to sign the
 * medications marked ready, then stores and validates each signature on its entity, auditing and
 * rethrowing on failure. MedicationMarkedReadyList and GenerateMarkReadyHTML support a page where
 * the user marks each medication ready to ePrescribe or chooses to print it instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

using Neo.Core;

using cyviRix.Framework;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Context;
using AppService.Core.Models.EPCS;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Holds two views of the same medications: the base class works on converted info records, and
    /// this class keeps the entities so signatures can be written back onto them.
    /// </summary>
    public class EPCSNetMedication : EPCSNetMedicationBase
    {
        /// <summary>
        /// The entity list passed to the constructor, in its original order; Sign and
        /// MedicationMarkedReadyList look entities up in it by RelVisitMedicationUid.
        /// </summary>
        private IEntityObjectList<RelVisitMedication> _relVisitMedicationList;

        public IEntityObjectList<RelVisitMedication> MedicationMarkedReadyList
        {
            get
            {
                // A new list is built on every get, so callers get a fresh filtered result that
                // reflects the base's current marked-ready state, in the order of the entity list.
                IEntityObjectList<RelVisitMedication> markReadyList = ObjectContext.EntityMapFactory.CreateEntityList<RelVisitMedication>();

                foreach (RelVisitMedication rvm in _relVisitMedicationList)
                {
                    // The ready check is done by the base against its own info records, keyed by
                    // the same uid that the conversion copies into RelVisitMedicationId.
                    if (MedicationsMarkedReadyContains(rvm.RelVisitMedicationUid))
                    {
                        markReadyList.Add(rvm);
                    }
                }

                return markReadyList;
            }
        }

        /// <summary>
        /// The conversion runs as an argument to the base constructor, so it finishes before this
        /// body runs; a null list reaches the base as a null info list.
        /// </summary>
        public EPCSNetMedication(PRMServerContext serverContext, string customerNumber, string signingInstance, PinTypeEnum pinType, string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation, Guid userPRMUid, IEntityObjectList<RelVisitMedication> relVisitMedicationList)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, RelVisitMedicationToEPCSMedicationInfo(relVisitMedicationList))
        {
            _relVisitMedicationList = relVisitMedicationList;
        }

        /// <summary>
        /// Same as the other constructor, but CorepointClientUtil is set only after the base
        /// constructor has finished.
        /// </summary>
        public EPCSNetMedication(PRMServerContext serverContext, string customerNumber, string signingInstance, PinTypeEnum pinType, string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation, Guid userPRMUid, IEntityObjectList<RelVisitMedication> relVisitMedicationList, ICorepointClientUtil corepointClientUtil)
            : base(serverContext, customerNumber, signingInstance, pinType, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, RelVisitMedicationToEPCSMedicationInfo(relVisitMedicationList))
        {
            _relVisitMedicationList = relVisitMedicationList;
            CorepointClientUtil = corepointClientUtil;
        }

        /// <summary>
        /// Chooses one of three data sources, tested in this order: stored eRx request XML if
        /// present, otherwise live entity and directory data for a new prescription, otherwise the
        /// pharmacy refill request message for an accepted refill.
        /// </summary>
        private static EPCSNetMedicationBase.EPCSMedicationInfo RelVisitMedicationToEPCSMedicationInfo(RelVisitMedication rvm)
        {
            // The directory entry is looked up from the SIG's provider and the visit's service
            // site before any branch is chosen, although only the second and third branches read
            // it.
            ProviderDirectory providerDirectory= ProviderDirectory.GetProviderDirectory(rvm.MedicationSIG.Provider, rvm.Visit.ServiceSiteUid);

            XDocument doc;

            // When the request already holds medication data XML, that snapshot supplies every
            // prescriber, patient and drug field, so later changes to the entities do not alter
            // what gets signed.
            if (!String.IsNullOrEmpty(rvm?.eRxRequest?.MedicationDataValue))
            {
                // Each lookup below uses a descendant path, so an element is found at any depth; a
                // missing element yields an empty string, or null for RefillQuantity. Some names
                // differ from the target field, e.g. Directions fills PatientInstructions and
                // EffectiveDate fills EarliestFillDate.
                doc = XDocument.Parse(rvm?.eRxRequest?.MedicationDataValue);
                return new EPCSNetMedicationBase.EPCSMedicationInfo()
                {
                    Context = rvm.Context,
                    ProviderUid = rvm.MedicationSIG.ProviderUid,
                    ServiceSiteUid = rvm.Visit.ServiceSiteUid,
                    PharmacyUid = rvm.MedicationSIG.PharmacyUid,
                    PatientUid = rvm.Visit.PatientUid,
                    VisitId = rvm.VisitUid,
                    RelVisitMedicationId = rvm.RelVisitMedicationUid,
                    DigitalSignatureXML = rvm.DigitalSignatureXML,
                    eRxRefillAccept = rvm.eRxRefillAccept,
                    medid = rvm.MedicationSIG.FDB_MEDID,
                    ndc = rvm.MedicationSIG.NDC,
                    ScheduleEPCS = rvm.MedicationSIG.ScheduleEPCS,
                    ControlledScheduleTag = rvm.MedicationSIG.ControlledScheduleTag,
                    PrescriberDEANumber = XUtil.GetElementValue(doc, "//PrescriberDEANumber", string.Empty),
                    PrescriberSocialSecurity = XUtil.GetElementValue(doc, "//PrescriberSocialSecurity", string.Empty),
                    PrescriberLastName = XUtil.GetElementValue(doc, "//PrescriberLastName", string.Empty),
                    PrescriberFirstName = XUtil.GetElementValue(doc, "//PrescriberFirstName", string.Empty),
                    PrescriberAddressLine1 = XUtil.GetElementValue(doc, "//PrescriberAddressLine1", string.Empty),
                    PrescriberAddressLine2 = XUtil.GetElementValue(doc, "//PrescriberAddressLine2", string.Empty),
                    PrescriberCity = XUtil.GetElementValue(doc, "//PrescriberCity", string.Empty),
                    PrescriberState = XUtil.GetElementValue(doc, "//PrescriberState", string.Empty),
                    PrescriberZipCode = XUtil.GetElementValue(doc, "//PrescriberZipCode", string.Empty),
                    PatientLastName = XUtil.GetElementValue(doc, "//PatientLastName", string.Empty),
                    PatientFirstName = XUtil.GetElementValue(doc, "//PatientFirstName", string.Empty),
                    PatientAddressLine1 = XUtil.GetElementValue(doc, "//PatientAddressLine1", string.Empty),
                    PatientAddressLine2 = XUtil.GetElementValue(doc, "//PatientAddressLine2", string.Empty),
                    PatientCity = XUtil.GetElementValue(doc, "//PatientCity", string.Empty),
                    PatientState = XUtil.GetElementValue(doc, "//PatientState", string.Empty),
                    PatientZipCode = XUtil.GetElementValue(doc, "//PatientZipCode", string.Empty),
                    DrugDescription = XUtil.GetElementValue(doc, "//DrugDescription", string.Empty),
                    DrugStrength = XUtil.GetElementValue(doc, "//DrugStrength", string.Empty),
                    Quantity = XUtil.GetElementValue(doc, "//Quantity", string.Empty),
                    PatientInstructions = XUtil.GetElementValue(doc, "//Directions", string.Empty),
                    WrittenDate = XUtil.GetElementValue(doc, "//WrittenDate", string.Empty),
                    EarliestFillDate = XUtil.GetElementValue(doc, "//EffectiveDate", string.Empty),
                    RefillQualifier = XUtil.GetElementValue(doc, "//RefillQualifier", string.Empty),
                    RefillQuantity = XUtil.GetElementValue<int?>(doc, "//RefillQuantity", null),
                    PharmacyNotes = XUtil.GetElementValue(doc, "//PharmacyNotes", string.Empty)
                };
            }

            // A medication that is not an accepted refill is a new prescription, built from the
            // SIG, the visit's patient and the provider directory.
            if (!rvm.eRxRefillAccept)
            {
                // Zip codes have their dashes removed, so "12345-6789" becomes "123456789"; the
                // refill qualifier is fixed at "R".
                return new EPCSNetMedicationBase.EPCSMedicationInfo()
                {
                    Context = rvm.Context,
                    ProviderUid = rvm.MedicationSIG.ProviderUid,
                    ServiceSiteUid = rvm.Visit.ServiceSiteUid,
                    PharmacyUid = rvm.MedicationSIG.PharmacyUid,
                    PatientUid = rvm.Visit.PatientUid,
                    VisitId = rvm.VisitUid,
                    RelVisitMedicationId = rvm.RelVisitMedicationUid,
                    DigitalSignatureXML = rvm.DigitalSignatureXML,
                    eRxRefillAccept = rvm.eRxRefillAccept,
                    medid = rvm.MedicationSIG.FDB_MEDID,
                    ndc = rvm.MedicationSIG.NDC,
                    ScheduleEPCS = rvm.MedicationSIG.ScheduleEPCS,
                    ControlledScheduleTag = rvm.MedicationSIG.ControlledScheduleTag,
                    PrescriberDEANumber = providerDirectory.DEANumber,
                    PrescriberSocialSecurity = providerDirectory.SocialSecurityStripDashes,
                    PrescriberLastName = providerDirectory.LastName,
                    PrescriberFirstName = providerDirectory.FirstName,
                    PrescriberAddressLine1 = providerDirectory.Address.Address1,
                    PrescriberAddressLine2 = providerDirectory.Address.Address2,
                    PrescriberCity = providerDirectory.Address.City,
                    PrescriberState = providerDirectory.Address.State,
                    PrescriberZipCode = providerDirectory.Address.Zip?.Replace("-", ""),
                    PatientLastName = rvm.Visit.Patient.Person.LastName,
                    PatientFirstName = rvm.Visit.Patient.Person.FirstName,
                    PatientAddressLine1 = rvm.Visit.Patient.Person.Address1.Address1,
                    PatientAddressLine2 = rvm.Visit.Patient.Person.Address1.Address2,
                    PatientCity = rvm.Visit.Patient.Person.Address1.City,
                    PatientState = rvm.Visit.Patient.Person.Address1.State,
                    PatientZipCode = rvm.Visit.Patient.Person.Address1.Zip?.Replace("-", ""),
                    DrugDescription = rvm.MedicationSIG.Name,
                    DrugStrength = rvm.MedicationSIG.Strength,
                    Quantity = rvm.MedicationSIG.DetailQuantity,
                    PatientInstructions = rvm.MedicationSIG.DetailPatientInstructions,
                    WrittenDate = rvm.MedicationSIG.WrittenDate,
                    EarliestFillDate = rvm.MedicationSIG.EarliestFillDate,
                    RefillQualifier = "R",
                    RefillQuantity = rvm.MedicationSIG.RefillQuantity,
                    PharmacyNotes = rvm.MedicationSIG.DetailFillInstructions
                };
            }

            // Accepted refills read from the first linked refill request message, so at least one
            // such message must exist for this branch.
            doc = System.Xml.Linq.XDocument.Parse(rvm.MessageERxRefillRequestRelVisitMedication[0].MessageXML);
            // The "x" prefix used in every path below is resolved through this namespace manager,
            // which is built from the parsed message.
            XmlNamespaceManager nsmgr = XUtil.GetDefaultNamespaceManager(doc, "x");


            // Uses a mix of sources: DEA number from the directory, and social security from the
            // directory unless it is empty, then from the message. Names, addresses and drug
            // details come from the message, and dates come from the SIG. The qualifier is "A" and
            // the refill quantity is the SIG's plus one, so a SIG value of 2 is sent as 3.
            EPCSNetMedicationBase.EPCSMedicationInfo epcsMedicationInfo = new EPCSNetMedicationBase.EPCSMedicationInfo
            {
                Context = rvm.Context,
                ProviderUid = rvm.MedicationSIG.ProviderUid,
                ServiceSiteUid = rvm.Visit.ServiceSiteUid,
                PharmacyUid = rvm.MedicationSIG.PharmacyUid,
                PatientUid = rvm.Visit.PatientUid,
                VisitId = rvm.VisitUid,
                RelVisitMedicationId = rvm.RelVisitMedicationUid,
                DigitalSignatureXML = rvm.DigitalSignatureXML,
                eRxRefillAccept = rvm.eRxRefillAccept,
                medid = rvm.MedicationSIG.FDB_MEDID,
                ndc = rvm.MedicationSIG.NDC,
				ScheduleEPCS = rvm.MedicationSIG.ScheduleEPCS,
                ControlledScheduleTag = rvm.MedicationSIG.ControlledScheduleTag,
                PrescriberDEANumber = providerDirectory.DEANumber,
                PrescriberSocialSecurity = !string.IsNullOrEmpty(providerDirectory.SocialSecurityStripDashes) ? providerDirectory.SocialSecurityStripDashes : XUtil.GetElementValue(doc, "//x:Prescriber/x:Identification/x:SocialSecurity", nsmgr, string.Empty),
                PrescriberLastName = XUtil.GetElementValue(doc, "//x:Prescriber/x:Name/x:LastName", nsmgr, string.Empty),
                PrescriberFirstName = XUtil.GetElementValue(doc, "//x:Prescriber/x:Name/x:FirstName", nsmgr, string.Empty),
                PrescriberAddressLine1 = XUtil.GetElementValue(doc, "//x:Prescriber/x:Address/x:AddressLine1", nsmgr, string.Empty),
                PrescriberAddressLine2 = XUtil.GetElementValue(doc, "//x:Prescriber/x:Address/x:AddressLine2", nsmgr, string.Empty),
                PrescriberCity = XUtil.GetElementValue(doc, "//x:Prescriber/x:Address/x:City", nsmgr, string.Empty),
                PrescriberState = XUtil.GetElementValue(doc, "//x:Prescriber/x:Address/x:State", nsmgr, string.Empty),
                PrescriberZipCode = XUtil.GetElementValue(doc, "//x:Prescriber/x:Address/x:ZipCode", nsmgr, string.Empty),
                PatientLastName = XUtil.GetElementValue(doc, "//x:Patient/x:Name/x:LastName", nsmgr, string.Empty),
                PatientFirstName = XUtil.GetElementValue(doc, "//x:Patient/x:Name/x:FirstName", nsmgr, string.Empty),
                PatientAddressLine1 = XUtil.GetElementValue(doc, "//x:Patient/x:Address/x:AddressLine1", nsmgr, string.Empty),
                PatientAddressLine2 = XUtil.GetElementValue(doc, "//x:Patient/x:Address/x:AddressLine2", nsmgr, string.Empty),
                PatientCity = XUtil.GetElementValue(doc, "//x:Patient/x:Address/x:City", nsmgr, string.Empty),
                PatientState = XUtil.GetElementValue(doc, "//x:Patient/x:Address/x:State", nsmgr, string.Empty),
                PatientZipCode = XUtil.GetElementValue(doc, "//x:Patient/x:Address/x:ZipCode", nsmgr, string.Empty),
                DrugDescription = XUtil.GetElementValue(doc, "//x:MedicationPrescribed/x:DrugDescription", nsmgr, string.Empty),
                DrugStrength = XUtil.GetElementValue(doc, "//x:MedicationPrescribed/x:DrugCoded/x:Strength", nsmgr, string.Empty),
                Quantity = XUtil.GetElementValue(doc, "//x:MedicationPrescribed/x:Quantity/x:Value", nsmgr, string.Empty),
                PatientInstructions = XUtil.GetElementValue(doc, "//x:MedicationPrescribed/x:Directions", nsmgr, string.Empty),
                WrittenDate = rvm.MedicationSIG.WrittenDate,
                EarliestFillDate = rvm.MedicationSIG.EarliestFillDate,
                RefillQualifier = "A",
                RefillQuantity = rvm.MedicationSIG.RefillQuantity + 1,
                PharmacyNotes = XUtil.GetElementValue(doc, "//x:MedicationPrescribed/x:Note", nsmgr, string.Empty)
            };

            return epcsMedicationInfo;
        }

        /// <summary>
        /// Maps a null list to null; otherwise each entity becomes one info record, in list order,
        /// using the single-record overload.
        /// </summary>
        private static List<EPCSNetMedicationBase.EPCSMedicationInfo> RelVisitMedicationToEPCSMedicationInfo(IEntityObjectList<RelVisitMedication> relVisitMedicationList)
        {
            if (relVisitMedicationList == null)
            {
                return null;
            }

            return relVisitMedicationList.Select(x => RelVisitMedicationToEPCSMedicationInfo(x)).ToList();
        }

        /// <summary>
        /// Converts with the same three-branch rules and passes the info record to the base
        /// overload, so a single medication can be rendered without building a signer.
        /// </summary>
        public static string MedicationDataValue(RelVisitMedication rvm)
        {
            return MedicationDataValue(EPCSNetMedication.RelVisitMedicationToEPCSMedicationInfo(rvm));
        }

        /// <summary>
        /// SignEPCSMedications runs before the try block, so an exception thrown there skips this
        /// method's failure audit. Its result maps each signed medication uid to its signature XML.
        /// </summary>
        public override XElement Sign()
        {
            Dictionary<Guid, string> sigList = SignEPCSMedications();

            try
            {
                // Keeps only the entities whose uid appears among the base's marked-ready infos.
                // The break stops after the first match; a duplicate uid in the entity list makes
                // Add throw, and that exception is audited and rethrown like the others.
                Dictionary<Guid, RelVisitMedication> rvmList = new Dictionary<Guid, RelVisitMedication>();

                foreach (RelVisitMedication rvm in _relVisitMedicationList)
                {
                    foreach (EPCSMedicationInfo medicationInfo in base.EPCSMedicationInfoMarkedReadyList)
                    {
                        if (rvm.RelVisitMedicationUid == medicationInfo.RelVisitMedicationId)
                        {
                            rvmList.Add(rvm.RelVisitMedicationUid, rvm);
                            break;
                        }
                    }
                }

                // If no medications marked ready, throw an exception.
                if (rvmList.Count == 0)
                {
                    throw new EPCSNetSignatureException("No medications marked ready to prescribe");
                }

                // Each signature must belong to a ready entity. Removing the entry once it is
                // handled means anything still left afterwards was ready but not signed. For
                // example, three ready and two signed leaves one entry, and the check after the
                // loop throws.
                foreach (KeyValuePair<Guid, string> sigKVP in sigList)
                {
                    if (!rvmList.ContainsKey(sigKVP.Key))
                    {
                        throw new EPCSNetSignatureException("Internal error looking up identifier");
                    }

                    // The signature is stored on the entity before validation, so an entity that
                    // fails validation still carries the new signature value when the exception
                    // propagates.
                    rvmList[sigKVP.Key].DigitalSignatureXML = sigKVP.Value;

                    // Validation takes the entity itself with its new DigitalSignatureXML, so it
                    // must come after the assignment above.
                    if (!EPCSNet.ValidateMedicationSignature(rvmList[sigKVP.Key], _serverContext))
                    {
                        throw new EPCSNetSignatureException("Error validating medication signature");
                    }

                    rvmList.Remove(sigKVP.Key);
                }

                if (rvmList.Count > 0)
                {
                    throw new EPCSNetSignatureException("Internal error looking up identifier");
                }

                // A successful run returns null; the result lives in the entities'
                // DigitalSignatureXML values.
                return null;
            }
            catch (Exception e)
            {
                // Any failure in matching, lookup or validation is recorded under the FailSign
                // subtype with the full exception message, then rethrown unchanged with throw.
                base.AuditEntry(this.AuditLabel, EPCSNet.AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to mark ready/sign: " + EPCSNet.GetFullExceptionMessage(e));
                throw;
            }
        }

        /// <summary>
        /// Builds two checkboxes for one medication, keyed by its uid. The string parameters are
        /// inserted verbatim into the client script as function or object names, so they must name
        /// functions or objects that exist on the page.
        /// </summary>
        public string GenerateMarkReadyHTML(string EPCSNetPropertyName, string PrintMethodName, string RxWorkflowStatusMethodName, string ClickCheckBoxRxWorkflowStatusName, Guid rvmUid)
        {
            StringBuilder line = new StringBuilder();
            // Checking Print unchecks Mark Ready and tells the property object so. It also resets
            // the workflow status dropdown to index 0, reports an empty Guid to the status method,
            // and unchecks and reports the workflow status checkbox.
            line.Append("<input type='checkbox' id='printSignatureEPCSFlag_" + rvmUid + "' name='rxFlag_" + rvmUid + "' onclick='" + PrintMethodName + "(\"" + rvmUid + "\", this.checked);if (this.checked) { document.getElementById(\"markReadyEPCSFlag_" + rvmUid + "\").checked = false; " + EPCSNetPropertyName + ".ClickCheckBoxMarkReadyEPCS(\"" + rvmUid + "\", false); document.getElementById(\"rxWorkflowStatus_" + rvmUid + "\").selectedIndex = 0; " + RxWorkflowStatusMethodName + "(\"" + rvmUid + "\", \"" + Guid.Empty + "\"); document.getElementById(\"rxWorkflowStatusChecked_" + rvmUid + "\").checked = false; " + ClickCheckBoxRxWorkflowStatusName + "(\"" + rvmUid + "\", false); } '>");
            line.Append("Print (instead of ePrescribe)<br/>");
            line.Append("<br/>");
            // The mirror of the Print box: checking Mark Ready clears Print and both workflow
            // status controls the same way. The box is rendered disabled when
            // RequireWindowsAuthentication is true.
            line.Append("<input type='checkbox' id='markReadyEPCSFlag_" + rvmUid + "' name='markReadyEPCSFlag_" + rvmUid + "' " + (this.RequireWindowsAuthentication ? "disabled " : "") + "onclick='" + EPCSNetPropertyName + ".ClickCheckBoxMarkReadyEPCS(\"" + rvmUid + "\", this.checked); if (this.checked) { document.getElementById(\"printSignatureEPCSFlag_" + rvmUid + "\").checked = false; " + PrintMethodName + "(\"" + rvmUid + "\", false); document.getElementById(\"rxWorkflowStatus_" + rvmUid + "\").selectedIndex = 0; " + RxWorkflowStatusMethodName + "(\"" + rvmUid + "\", \"" + Guid.Empty + "\"); document.getElementById(\"rxWorkflowStatusChecked_" + rvmUid + "\").checked = false; " + ClickCheckBoxRxWorkflowStatusName + "(\"" + rvmUid + "\", false); } '>");
            line.Append("Mark Ready To ePrescribe (EPCS)");
            // The two boxes are separated by a line break and a blank line, and each label follows
            // its own checkbox.
            return line.ToString();
        }
    }
}
