/*
 * Builds XML audit records for EPCS events: one kind for enabling a provider or vouching for one,
 * and one kind for a medication event. Each method first assembles an inner EPCS document holding
 * optional details and transmit status, a pin type, a provider block and an event-specific block.
 * It then serializes that document to a string and puts it in an AuditData element under
 * results/eRxAudit. Header fields there come from the class's logged-on user, domain, workstation
 * and customer number fields. Neither method stores the record; each returns the XDocument to its
 * caller.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

using log4net;

using cyviRix.Prm.BusinessObject;

using Neo.Core;

using cyviRix.Framework.Xml;

namespace cyviRix.EPCS
{
	public partial class EPCSGold 
	{
		#region Private Methods
		/// <summary>
		/// Returns the audit document for enabling EPCS on the provider in providerDirectory, with
		/// email written as that provider's authentication user name; user is the acting person and
		/// may be null.
		/// </summary>
		private XDocument AuditEntryEPCSGold_EnableEPCS_XML(	ObjectContext objectContext, 
															UserPRM user,
															ProviderDirectory providerDirectory,
															string email,
															string auditSubType,
															string details = null,
															string transmissionStatus = null
															)
		{
			bool isFirstEPCS = IsFirstEPCSGold(objectContext, providerDirectory.ProviderUid);
			// Worked example: an "Invite" for a provider with no earlier EPCS gives
			// "EnableEPCSFirstVouch", and a "FailInvite" for one that has it gives
			// "EnableEPCSVouch". Any other sub type gives "EnableEPCSProvider", whatever
			// isFirstEPCS is.
			string AuditType = (auditSubType == "Invite" || auditSubType == "FailInvite") ? (isFirstEPCS ? "EnableEPCSFirstVouch" : "EnableEPCSVouch") : "EnableEPCSProvider";
			bool firstVouch = isFirstEPCS;

			// With no user passed, the provider's own user record is looked up by ProviderUid. The
			// lookup result is still treated as possibly null, which is why each user field below
			// is guarded.
			if (user == null)
				user = new UserPRMFactory(objectContext).FindObject(providerDirectory.ProviderUid);

			// Taken once in UTC and used only for ReportedDateTime, as date and time joined by a
			// space.
			DateTime requestDT = DateTime.UtcNow;

			XDocument auditData = XDocument.Parse("<EPCS/>");

			// Null and empty strings both leave the element out, so Details and TransmitStatus
			// appear only when they carry text.
			if (!String.IsNullOrEmpty(details))
				auditData.Root.Add(new XElement("Details", details));

			if (!String.IsNullOrEmpty(transmissionStatus))
				auditData.Root.Add(new XElement("TransmitStatus", transmissionStatus));

			auditData.Root.Add(new XElement("PinType", "dfg"));

			// The authentication user name here is the email argument, not a stored value; the
			// medication method instead reads it from the provider's EPCS record.
			auditData.Root.Add(new XElement("Provider",
				new XElement("ProviderUid", providerDirectory.ProviderUid.ToString()),
				new XElement("LastName", providerDirectory.LastName),
				new XElement("FirstName", providerDirectory.FirstName),
				new XElement("AuthenticationUserName", email),
				new XElement("DEA", providerDirectory.DEANumber)
				)
			);

			// A first vouch records only the user's uid and names. A later vouch also records
			// AuthenticationUserName as "n/a" and the user's DEA, or "" when there is none. A null
			// content argument adds nothing to an XElement, so with no user the UserPRMUid element
			// is simply absent and the names are empty.
			if(firstVouch)
				auditData.Root.Add(new XElement("FirstVouch",
					user == null ? null : new XElement("UserPRMUid", user.PersonUid.ToString()),
					new XElement("LastName", user == null ? "" : user.Person.LastName),
					new XElement("FirstName", user == null ? "" : user.Person.FirstName)
					)
				);
			else
				auditData.Root.Add(new XElement("Vouch",
					user == null ? null : new XElement("UserPRMUid", user.PersonUid.ToString()),
					new XElement("LastName", user == null ? "" : user.Person.LastName),
					new XElement("FirstName", user == null ? "" : user.Person.FirstName),
					new XElement("AuthenticationUserName", "n/a"),
					new XElement("DEA", user != null && (!String.IsNullOrEmpty(user.Person.ProviderPerson?.DEA)) ? user.Person.ProviderPerson.DEA : "")
					)
				);

			// Header rules: Workstation is the logged-on workstation for Invite and FailInvite and
			// the literal "EPCSGold" otherwise. ProviderUid is written only for a non-first vouch
			// by a user who has a ProviderPerson, and it takes the user's PersonUid.
			// SigningInstance is the ProviderDirectoryUid. AuditData holds the inner document as
			// escaped text, not as child elements.
			XDocument results = XDocument.Parse("<results/>");
			// This must match the structure that eRxA expects in order to pass the integrity check
			results.Root.Add(new XElement("eRxAudit",
				new XElement("AuditType", AuditType),
				new XElement("AuditSubType", auditSubType),
				new XElement("UserName", _loggedOnUserName),
				new XElement("Domain", _loggedOnUserDomain),
				new XElement("Workstation", (auditSubType == "Invite" || auditSubType == "FailInvite") ? _loggedOnUserWorkstation : "EPCSGold"),
				user == null ? null : new XElement("UserPRMUid", user.PersonUid.ToString()),
				user == null ? null : new XElement("UserPRMUserName", user.Person.FullName),
				user == null ? null : new XElement("SignerUserName", user.Login),
				user == null || firstVouch || user.Person.ProviderPerson == null ? null : new XElement("ProviderUid", user.PersonUid.ToString()),
				new XElement("CustomerNumber", _customerNumber),
				new XElement("SigningInstance", providerDirectory.ProviderDirectoryUid.ToString()),
				new XElement("ReportedDateTime", requestDT.ToShortDateString() + " " + requestDT.ToShortTimeString()),
				new XElement("AuditData", auditData.ToString())
				)
			);

			return results;
		}

		/// <summary>
		/// Returns the audit document for a medication event on rvm. The prescriber is resolved
		/// from the medication's provider at the visit's service site, and that provider's EPCS
		/// record supplies the authentication user name.
		/// </summary>
		private XDocument AuditEntryEPCSGold_Medication_XML(UserPRM user, RelVisitMedication rvm, string auditSubType, string details = null, string transmissionStatus = null)
		{
			ProviderDirectory pd = ProviderDirectory.GetProviderDirectory(rvm.MedicationSIG.Provider, rvm.Visit.ServiceSiteUid);
			ProviderEPCS pe = new ProviderEPCSFactory(rvm.Context).FindObject(pd.ProviderUid);

			// Example: a request whose transmission info has a non-empty OrderUid signs with that
			// order uid. With no request, no transmission info, or Guid.Empty, the
			// RelVisitMedicationUid is used instead.
			Guid transUid = rvm?.eRxRequest?.TransmissionInfo != null && rvm.eRxRequest.TransmissionInfo.OrderUid != Guid.Empty ? rvm.eRxRequest.TransmissionInfo.OrderUid : rvm.RelVisitMedicationUid;

			DateTime requestDT = DateTime.UtcNow;

			XDocument auditData = XDocument.Parse("<EPCS/>");

			if (!String.IsNullOrEmpty(details))
				auditData.Root.Add(new XElement("Details", details));

			if (!String.IsNullOrEmpty(transmissionStatus))
				auditData.Root.Add(new XElement("TransmitStatus", transmissionStatus));

			auditData.Root.Add(new XElement("PinType", "dfg"));

			auditData.Root.Add(new XElement("Provider",
				new XElement("ProviderUid", pd.ProviderUid.ToString()),
				new XElement("LastName", pd.LastName),
				new XElement("FirstName", pd.FirstName),
				new XElement("AuthenticationUserName", pe.AuthenticationUserName),
				new XElement("DEA", pd.DEANumber)
				)
			);

			// When the request carries medication data, it is parsed as XML and most prescriber,
			// patient and drug fields are read from it. Malformed data makes XDocument.Parse
			// throw, so no record is built.
			if (!String.IsNullOrEmpty(rvm?.eRxRequest?.MedicationDataValue))
			{
				XDocument messageData = XDocument.Parse(rvm?.eRxRequest?.MedicationDataValue);

				// Each XPath lookup uses a descendant search for the first match, with an
				// empty-string default. RefillQuantity defaults to a null int, which yields an
				// empty element. PrescriberSSN takes the directory's dashless SSN when it has one
				// and only otherwise the message value. PrescriberSPI, the pharmacy fields and the
				// schedule fields always come from the records, not the message.
				auditData.Root.Add(new XElement("Medication",
					new XElement("RelVisitMedicationUid", rvm.RelVisitMedicationUid.ToString()),
					new XElement("eRxRefillAccept", rvm.eRxRefillAccept ? "1" : "0"),
					new XElement("ControlledScheduleTag", rvm.MedicationSIG.ControlledScheduleTag),
					new XElement("DEASchedule", MedicationSIG.ScheduleTag2Code(rvm.MedicationSIG.ControlledScheduleTag)),
					new XElement("PrescriberSPI", pd.SPI),
					new XElement("PrescriberDEA", XUtil.GetElementValue<string>(messageData, "//PrescriberDEANumber", string.Empty)),
					new XElement("PrescriberSSN", !String.IsNullOrEmpty(pd.SocialSecurityStripDashes) ? pd.SocialSecurityStripDashes : XUtil.GetElementValue<string>(messageData, "//PrescriberSocialSecurity", string.Empty)),
					new XElement("PrescriberLastName", XUtil.GetElementValue<string>(messageData, "//PrescriberLastName", string.Empty)),
					new XElement("PrescriberFirstName", XUtil.GetElementValue<string>(messageData, "//PrescriberFirstName", string.Empty)),
					new XElement("PrescriberAddress1", XUtil.GetElementValue<string>(messageData, "//PrescriberAddressLine1", string.Empty)),
					new XElement("PrescriberAddress2", XUtil.GetElementValue<string>(messageData, "//PrescriberAddressLine2", string.Empty)),
					new XElement("PrescriberCity", XUtil.GetElementValue<string>(messageData, "//PrescriberCity", string.Empty)),
					new XElement("PrescriberState", XUtil.GetElementValue<string>(messageData, "//PrescriberState", string.Empty)),
					new XElement("PrescriberZip", XUtil.GetElementValue<string>(messageData, "//PrescriberZipCode", string.Empty)),
					new XElement("PatientLastName", XUtil.GetElementValue<string>(messageData, "//PatientLastName", string.Empty)),
					new XElement("PatientFirstName", XUtil.GetElementValue<string>(messageData, "//PatientFirstName", string.Empty)),
					new XElement("PatientAddress1", XUtil.GetElementValue<string>(messageData, "//PatientAddressLine1", string.Empty)),
					new XElement("PatientAddress2", XUtil.GetElementValue<string>(messageData, "//PatientAddressLine2", string.Empty)),
					new XElement("PatientCity", XUtil.GetElementValue<string>(messageData, "//PatientCity", string.Empty)),
					new XElement("PatientState", XUtil.GetElementValue<string>(messageData, "//PatientState", string.Empty)),
					new XElement("PatientZip", XUtil.GetElementValue<string>(messageData, "//PatientZipCode", string.Empty)),
					new XElement("Name", XUtil.GetElementValue<string>(messageData, "//DrugDescription", string.Empty)),
					new XElement("Strength", XUtil.GetElementValue<string>(messageData, "//DrugStrength", string.Empty)),
					new XElement("Quantity", XUtil.GetElementValue<string>(messageData, "//Quantity", string.Empty)),
					new XElement("Directions", XUtil.GetElementValue<string>(messageData, "//Directions", string.Empty)),
					new XElement("WrittenDate", XUtil.GetElementValue<string>(messageData, "//WrittenDate", string.Empty)),
					new XElement("EarliestFillDate", XUtil.GetElementValue<string>(messageData, "//EffectiveDate", string.Empty)),
					new XElement("RefillQualifier", XUtil.GetElementValue<string>(messageData, "//RefillQualifier", string.Empty)),
					new XElement("RefillQuantity", XUtil.GetElementValue<Int32?>(messageData, "//RefillQuantity", null)),
					new XElement("FillInstructions", XUtil.GetElementValue<string>(messageData, "//PharmacyNotes", string.Empty)),
					new XElement("NCPDP", rvm.Pharmacy.MasterPharmacy.PharmacyID),
					new XElement("PharmacyName", rvm.Pharmacy.MasterPharmacy.Name),
					new XElement("Digest", ""),
					new XElement("Signature", ""),
					new XElement("PublicKey", "")
					)
				);
			}
			else
			{
				// With no medication data, every field comes from the directory entry, patient,
				// SIG and pharmacy records. Zip codes have their dashes removed, so "12345-6789"
				// becomes "123456789". RefillQualifier is always "R" in this branch.
				auditData.Root.Add(new XElement("Medication", 
					new XElement("RelVisitMedicationUid", rvm.RelVisitMedicationUid.ToString()),
					new XElement("eRxRefillAccept", rvm.eRxRefillAccept ? "1" : "0"),
					new XElement("ControlledScheduleTag", rvm.MedicationSIG.ControlledScheduleTag),
					new XElement("DEASchedule", MedicationSIG.ScheduleTag2Code(rvm.MedicationSIG.ControlledScheduleTag)),
					new XElement("PrescriberSPI", pd.SPI),
					new XElement("PrescriberDEA", pd.DEANumber),
					new XElement("PrescriberSSN", pd.SocialSecurityStripDashes),
					new XElement("PrescriberLastName", pd.LastName),
					new XElement("PrescriberFirstName", pd.FirstName),
					new XElement("PrescriberAddress1", pd.Address.Address1),
					new XElement("PrescriberAddress2", pd.Address.Address2),
					new XElement("PrescriberCity", pd.Address.City),
					new XElement("PrescriberState", pd.Address.State),
					new XElement("PrescriberZip", pd.Address.Zip?.Replace("-", "")),
					new XElement("PatientLastName", rvm.Visit.Patient.Person.LastName),
					new XElement("PatientFirstName", rvm.Visit.Patient.Person.FirstName),
					new XElement("PatientAddress1", rvm.Visit.Patient.Person.Address1.Address1),
					new XElement("PatientAddress2", rvm.Visit.Patient.Person.Address1.Address2),
					new XElement("PatientCity", rvm.Visit.Patient.Person.Address1.City),
					new XElement("PatientState", rvm.Visit.Patient.Person.Address1.State),
					new XElement("PatientZip", rvm.Visit.Patient.Person.Address1.Zip?.Replace("-", "")),
					new XElement("Name", rvm.MedicationSIG.Name),
					new XElement("Strength", rvm.MedicationSIG.Strength),
					new XElement("Quantity", rvm.MedicationSIG.DetailQuantity),
					new XElement("Directions", rvm.MedicationSIG.DetailPatientInstructions),
					new XElement("WrittenDate", rvm.MedicationSIG.WrittenDate),
					new XElement("EarliestFillDate", rvm.MedicationSIG.EarliestFillDate),
					new XElement("RefillQualifier", "R"),
					new XElement("RefillQuantity", rvm.MedicationSIG.RefillQuantity),
					new XElement("FillInstructions", rvm.MedicationSIG.DetailFillInstructions),
					new XElement("NCPDP", rvm.Pharmacy.MasterPharmacy.PharmacyID),
					new XElement("PharmacyName", rvm.Pharmacy.MasterPharmacy.Name),
					new XElement("Digest", ""),
					new XElement("Signature", ""),
					new XElement("PublicKey", "")
					)
					);
			}


			// Unlike the enable record, Workstation is always the logged-on workstation and user
			// is dereferenced without a null check, so callers must pass a user. SigningInstance
			// is transUid as computed above.
			XDocument results = XDocument.Parse("<results/>");
			// This must match the structure that eRxA expects in order to pass the integrity check
			results.Root.Add(new XElement("eRxAudit",
				new XElement("AuditType", "Medication"),
				new XElement("AuditSubType", auditSubType),
				new XElement("UserName", _loggedOnUserName),
				new XElement("Domain", _loggedOnUserDomain),
				new XElement("Workstation", _loggedOnUserWorkstation),
				new XElement("UserPRMUid", user.PersonUid.ToString()),
				new XElement("UserPRMUserName", user.Person.FullName),
				new XElement("SignerUserName", user.Login),
				new XElement("ProviderUid", rvm.MedicationSIG.ProviderUid),
				new XElement("PatientUid", rvm.Visit.PatientUid),
				new XElement("RelVisitMedicationUid", rvm.RelVisitMedicationUid),
				new XElement("FDB_MEDID", rvm.MedicationSIG.FDB_MEDID),
				new XElement("NDC", rvm.MedicationSIG.NDC),
				new XElement("CustomerNumber", _customerNumber),
				new XElement("SigningInstance", transUid),
				new XElement("ReportedDateTime", requestDT.ToShortDateString() + " " + requestDT.ToShortTimeString()),
				new XElement("AuditData", auditData.ToString())
				)
			);

			return results;
		}
		#endregion
	}

}
