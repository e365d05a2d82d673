/*
 * Seeds one practice through a single ObjectContext and saves it, then runs two EPCS flows against
 * the PRM server context built from the same database settings. First it enables a prescriber: the
 * prescriber signs after password and PIN, then a clinical administrator vouches, and both
 * signatures are finished together. Then it signs one controlled-substance prescription for the
 * seeded visit. It prints the stored signature XML and the audit text fetched over HTTP.
 */
using System;
using System.Configuration;
using System.Net;
using AppService.Core.Models.EPCS;
using cyviRix.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;

namespace EPCSExample
{
    /// <summary>
    /// Creates a practice in a database, enables EPCS for a prescriber (one-time password, vouched by the
    /// clinical administrator's PIN) and signs a Schedule II prescription, against a running Corepoint
    /// stand-in started with corepoint-data.xml.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var database = new DBContext("example", "PRM");
            // Reuses the port, server and database name of the DBContext, so both contexts point
            // at the same database.
            var server = new PRMServerContext(string.Empty, database.Port, database.Server, database.Database, false);
            ObjectContext context = database.GetObjectContext("example");

            UserPRM admin = AddUser(context, "Ann", "Admin");
            new ListUserGroupFactory(context).CreateObject(SystemGuid.USERGROUP_CLINICALADMINISTRATORS);
            RelListUserGroupPerson member = context.CreateObject<RelListUserGroupPerson>();
            // Puts the admin's person into the group created just above, making Ann a clinical
            // administrator for the vouch step.
            member.ListUserGroupUid = SystemGuid.USERGROUP_CLINICALADMINISTRATORS;
            member.PersonUid = admin.PersonUid;

            UserPRM rita = AddUser(context, "Rita", "Prescriber");
            Provider provider = new ProviderFactory(context).CreateObject(rita.PersonUid);
            provider.DEA = "AP1234563";
            Address office = AddAddress(context, "1 Main St");
            ProviderDirectory entry = context.CreateObject<ProviderDirectory>();
            entry.ProviderUid = provider.PersonUid;
            entry.NPI = "1234567893";
            // Copies the DEA from the provider, so the directory entry and the provider, and the
            // DEA passed at enable time, all hold the same value.
            entry.DEANumber = provider.DEA;
            entry.FirstName = "Rita";
            entry.LastName = "Prescriber";
            entry.AddressUid = office.AddressUid;
            entry.IsEPCSEnabled = true;

            Person patient = context.CreateObject<Person>();
            patient.FirstName = "Pat";
            patient.LastName = "Patient";
            patient.Address1Uid = AddAddress(context, "9 Elm St").AddressUid;
            context.CreateObject<Patient>().PersonUid = patient.PersonUid;
            Visit visit = context.CreateObject<Visit>();
            visit.PatientUid = patient.PersonUid;
            MasterPharmacy master = context.CreateObject<MasterPharmacy>();
            master.PharmacyID = "1400001";
            master.IsEPCSPharmacy = true;
            ListPharmacy pharmacy = context.CreateObject<ListPharmacy>();
            pharmacy.MasterPharmacyUid = master.MasterPharmacyUid;
            MedicationSIG sig = context.CreateObject<MedicationSIG>();
            sig.ProviderUid = provider.PersonUid;
            sig.PharmacyUid = pharmacy.ListPharmacyUid;
            sig.Name = "Oxycodone 5 mg tablet";
            // The schedule is set in two fields, a number and a tag, both describing Schedule II.
            sig.ScheduleEPCS = "2";
            sig.ControlledScheduleTag = "CII";
            sig.DetailQuantity = "20";
            sig.DetailPatientInstructions = "1 tablet every 6 hours as needed";
            RelVisitMedication rvm = context.CreateObject<RelVisitMedication>();
            rvm.VisitUid = visit.VisitUid;
            rvm.MedicationSIGUid = sig.MedicationSIGUid;
            // Saves every seeded row in one batch before any EPCS object is constructed.
            context.SaveChanges();

            var enable = new EPCSNetProvider(server, "C-1001", "site-1", PinTypeEnum.OTP, "rita", "CLINIC", "WS-1", rita.PersonUid, provider, "rita@clinic.example", provider.DEA);
            enable.EnterAuthenticationPassword("secret");
            enable.EnterAuthenticationPin("424242");
            var providerSignature = enable.Sign();
            // Looked up only after the prescriber's Sign, then handed to the voucher and later to
            // the signature check.
            ProviderEPCS record = new ProviderEPCSFactory(context).FindObject(provider.PersonUid);
            var vouch = new EPCSNetVouchUserPRM(server, "C-1001", "site-1", "ann", "CLINIC", "WS-1", admin.PersonUid, admin, record);
            // Finish takes the administrator's vouch signature first and the prescriber's
            // signature second.
            enable.Finish(vouch.Sign(), providerSignature);
            // Saves again so changes from the enable flow are written before the prescription flow
            // starts.
            context.SaveChanges();
            Console.WriteLine("EPCS enabled, signature valid: " + EPCSNet.ValidateSignatureEnableEPCS(record, server));

            IEntityObjectList<RelVisitMedication> prescriptions = ObjectContext.EntityMapFactory.CreateEntityList<RelVisitMedication>();
            prescriptions.Add(rvm);
            var signing = new EPCSNetMedication(server, "C-1001", "site-1", PinTypeEnum.OTP, "rita", "CLINIC", "WS-1", rita.PersonUid, prescriptions);
            signing.EnterAuthenticationPassword("secret");
            signing.EnterAuthenticationPin("424242");
            // Marks the prescription ready by its Uid in string form, before Sign and Finish are
            // called in that order.
            signing.ClickCheckBoxMarkReadyEPCS(rvm.RelVisitMedicationUid.ToString(), true);
            signing.Sign();
            signing.Finish();
            context.SaveChanges();
            Console.WriteLine("Prescription signature:");
            Console.WriteLine(rvm.DigitalSignatureXML);
            Console.WriteLine("Audit entries:");
            // Appends "/audit" to the configured URL; a missing setting concatenates as empty,
            // leaving just "/audit".
            Console.WriteLine(new WebClient().DownloadString(ConfigurationManager.AppSettings["CorepointUrl"] + "/audit"));
        }

        private static UserPRM AddUser(ObjectContext context, string firstName, string lastName)
        {
            Person person = context.CreateObject<Person>();
            person.FirstName = firstName;
            person.LastName = lastName;
            // The user is keyed by the person's Uid, so the person row comes first.
            UserPRM user = new UserPRMFactory(context).CreateObject(person.PersonUid);
            user.Login = firstName.ToLower();
            // Lengths are concatenated, not added: Ann Admin gives "S-1-5-21-35" and Rita
            // Prescriber gives "S-1-5-21-410".
            user.SID = "S-1-5-21-" + firstName.Length + lastName.Length;
            return user;
        }

        private static Address AddAddress(ObjectContext context, string line1)
        {
            // Every address gets the same city, state and zip; only the first line differs.
            Address address = context.CreateObject<Address>();
            address.Address1 = line1;
            address.City = "Springfield";
            address.State = "IL";
            address.Zip = "62701";
            return address;
        }
    }
}
