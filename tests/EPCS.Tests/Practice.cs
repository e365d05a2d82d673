/*
 * Builds the fixtures every EPCS test uses: one engine shared across the Engine collection, and a
 * Practice with its own database and a clinical administrator. On top of this it adds prescribers,
 * prescriptions and signing steps. AddProvider registers a signing account on the engine with the
 * shared Password and Code, which SignedWithOTP later enters, so both must use the same constants.
 * The helpers build on one another: Medication can only sign for a provider that EnableEPCS has
 * enabled. The Gold helpers post to the pages the service returns and refresh the prescriber's
 * status after each step.
 */
using System;
using System.IO;
using System.Linq;
using System.Configuration;
using System.Net;
using System.Text;
using CaldeTro;
using cyviRix.FrameworkBO.Util;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using Corepoint;
using cyviRix.EPCS;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Xunit;

namespace EPCS.Tests
{
    /// <summary>
    /// The Corepoint stand-in, started once for the tests at the address of the CorepointUrl setting.
    /// </summary>
    public class EngineFixture : IDisposable
    {
        /// <summary>
        /// Static so that one engine serves every test; the null check below keeps it from being
        /// started twice if the fixture is built again.
        /// </summary>
        public static CorepointServer Engine;

        public EngineFixture()
        {
            if (Engine == null)
            {
                // Only the port of the setting is passed to the server; the host part goes unused
                // here.
                Engine = new CorepointServer(new Uri(ConfigurationManager.AppSettings["CorepointUrl"]).Port);
            }
        }

        /// <summary>
        /// Nothing is disposed, so the engine lives for the whole test run.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Test classes marked with the Engine collection share this fixture, and xUnit runs them one
    /// after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }

    /// <summary>
    /// A practice in a database of its own, created through the product's factories: a clinical
    /// administrator and prescribers with their person, login and directory entry.
    /// </summary>
    public class Practice
    {
        public const string CustomerNumber = "C-1001";
        /// <summary>
        /// Password and Code are both the values AddProvider registers and the entries
        /// SignedWithOTP makes; changing one side alone breaks every OTP signing.
        /// </summary>
        public const string Password = "secret";
        public const string Code = "424242";
        /// <summary>
        /// Every directory entry and visit uses this one site, so a ProviderDirectory lookup by
        /// provider and site finds the entry AddProvider made.
        /// </summary>
        public static readonly Guid ServiceSite = new Guid("5e7f0a3c-2b1d-4c6e-9f80-1a2b3c4d5e6f");

        /// <summary>
        /// A random database name per Practice keeps each test's data apart.
        /// </summary>
        public readonly DBContext Database = new DBContext("test", Guid.NewGuid().ToString("N"));
        public readonly PRMServerContext Server;
        public readonly ObjectContext Context;
        public readonly UserPRM Admin;

        public Practice()
        {
            // Points the server context at the same database as Database, for the EPCS calls that
            // take a server context.
            Server = new PRMServerContext(string.Empty, Database.Port, Database.Server, Database.Database, false);
            Context = Database.GetObjectContext("test");
            // The clinical administrators group must exist before Admin is made a member of it.
            new ListUserGroupFactory(Context).CreateObject(SystemGuid.USERGROUP_CLINICALADMINISTRATORS);
            Admin = AddUser("Ann", "Admin");
            // Admin becomes a member of that group; EnableEPCS uses Admin for the first vouch.
            RelListUserGroupPerson member = Context.CreateObject<RelListUserGroupPerson>();
            member.ListUserGroupUid = SystemGuid.USERGROUP_CLINICALADMINISTRATORS;
            member.PersonUid = Admin.PersonUid;
            Context.SaveChanges();
        }

        public UserPRM AddUser(string firstName, string lastName)
        {
            Person person = Context.CreateObject<Person>();
            person.FirstName = firstName;
            person.LastName = lastName;
            UserPRM user = new UserPRMFactory(Context).CreateObject(person.PersonUid);
            // The login is first.last in lower case.
            user.Login = (firstName + "." + lastName).ToLower();
            // The SID ends in the person uid's hash, with Math.Abs keeping the minus sign off.
            user.SID = "S-1-5-21-" + Math.Abs(person.PersonUid.GetHashCode());
            // Nothing is saved here; callers call SaveChanges.
            return user;
        }

        /// <summary>
        /// The rows the EPCS vendor service needs: the practice's settings and customer number, the active
        /// e-prescribing integration partner and the eRx monitor job; and the service itself.
        /// </summary>
        public EPCSGold Gold(string practiceName = "Smith & Jones Clinic")
        {
            // The setup runs once per practice with the integration partner row as its marker, so
            // a later Gold call reuses the rows and ignores practiceName.
            if (new ListIntegrationPartnerFactory(Context).FindObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid) == null)
            {
                new ListIntegrationPartnerFactory(Context).CreateObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid);
                PracticeSettings settings = Context.CreateObject<PracticeSettings>();
                settings.Name = practiceName;
                settings.MainAddressUid = AddAddress("1 Main St", "Springfield", "IL", "62701").AddressUid;
                new JobScheduleFactory(Context).CreateObject(SystemGuid.JobScheduledERxMonitor);
                ListProductParameter customer = Context.CreateObject<ListProductParameter>();
                customer.ParameterName = "RegistrationCustomerNumber";
                customer.StringValue = CustomerNumber;
                Context.SaveChanges();
            }
            return new EPCSGold(Server, new CorepointDirectClientUtil(), CustomerNumber, "admin", "CLINIC", "WS-1");
        }

        /// <summary>
        /// Makes the provider EPCS Gold as the vendor does: invited by the administrator, identity proofed on
        /// the vendor's page and approved by the staff.
        /// </summary>
        public ProviderDirectory MakeGold(EPCSGold gold, Provider provider)
        {
            ProviderDirectory entry = Directory(provider);
            gold.InvitePrescriber(Admin, entry, Email(provider));
            // The status is refreshed after each step, invitation, identity proofing and approval,
            // so the stored state follows them in that order; only the first refresh passes true.
            gold.GetPrescriberStatus(Context, provider.PersonUid, true);
            Context.SaveChanges();
            // The provider's login page is posted with the NPI.
            Post(gold.POBLogin(provider.Person.UserPRMPerson, entry, true), entry.NPI);
            gold.GetPrescriberStatus(Context, provider.PersonUid);
            // The administrator's access-control page is posted with the approve action.
            Post(gold.LogicalAccessControl(Admin, entry, entry.NPI, true), action: "approve");
            gold.GetPrescriberStatus(Context, provider.PersonUid);
            Context.SaveChanges();
            return entry;
        }

        /// <summary>
        /// A prescription waiting for its EPCS Gold signature, with the completed outbound NEWRX
        /// transmission of the order number given.
        /// </summary>
        public RelVisitMedication AddGoldPrescription(Provider provider, string orderNumber)
        {
            // Schedule 2 with no refills, the same kind of prescription the signing tests sign.
            RelVisitMedication rvm = AddPrescription(provider, "2", 0);
            TransmissionOutbound outbound = Context.CreateObject<TransmissionOutbound>();
            outbound.TransmissionType = "NEWRX";
            outbound.Status = TransmissionOutbound.Statuss.COMPLETED;
            outbound.EnqueuedTimestamp = System.DateTime.Now;
            // The order number sits on eRxOutbound inside a Results root.
            outbound.RawMessage = new XElement("Results", new XElement("eRxOutbound", new XAttribute("OrderNumber", orderNumber))).ToString();
            // The control XML ties the transmission to the prescription and marks it as EPCS Gold.
            outbound.TransmissionControlXML = new XElement("NewRx", new XElement("RelVisitMedicationUid", rvm.RelVisitMedicationUid), new XElement("IsEPCSGold", true)).ToString();
            rvm.eRxStatusUid = SystemGuid.eRxEPCSGold0SignatureRequiredUid;
            // eRxRequest links the prescription to the outbound transmission by using its uid as
            // OrderUid.
            rvm.eRxRequest = new cyviRix.Prm.BusinessObject.NonEntityObjects.eRxRequestData
            {
                TransmissionInfo = new cyviRix.Prm.BusinessObject.NonEntityObjects.TransmissionInfoData { OrderUid = outbound.TransmissionOutboundUid }
            };
            // A new-rx transmission configuration is created with three send attempts.
            new TransmissionConfigurationFactory(Context).CreateObject(SystemGuid.eRxMessageType_new_rx).MaxSendAttempts = 3;
            Context.SaveChanges();
            return rvm;
        }

        public static ProviderDirectory Directory(Provider provider)
        {
            return ProviderDirectory.GetProviderDirectory(provider, ServiceSite);
        }

        /// <summary>Completes the person's step on the vendor's page, as its form would post it with the button of the action given.</summary>
        public static string Post(EpcsUIResponse launch, string npi = null, string action = null)
        {
            // Only the values are URL-escaped; names, npi and action are appended as given.
            string form = string.Join("&", launch.FormVariables.Select(v => v.Name + "=" + Uri.EscapeDataString(v.Value)));
            if (npi != null)
            {
                form += "&npi=" + npi;
            }
            if (action != null)
            {
                form += "&action=" + action;
            }
            // A plain form POST to the URL the service returned; the reply's text is returned to
            // the caller.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(launch.URL);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(form);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            {
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        /// <summary>A prescriber with a directory entry and a signing account at the vendor.</summary>
        public Provider AddProvider(string firstName, string lastName, string npi, string dea)
        {
            // The provider reuses the user's person uid, so one PersonUid names the user, the
            // provider and the directory entry.
            UserPRM user = AddUser(firstName, lastName);
            Provider provider = new ProviderFactory(Context).CreateObject(user.PersonUid);
            provider.DEA = dea;
            provider.IsePrescribingEnabled = true;
            ProviderDirectory entry = Context.CreateObject<ProviderDirectory>();
            entry.ProviderUid = provider.PersonUid;
            entry.ServiceSiteUid = ServiceSite;
            entry.NPI = npi;
            entry.DEANumber = dea;
            entry.FirstName = firstName;
            entry.LastName = lastName;
            entry.AddressUid = AddAddress("1 Main St", "Springfield", "IL", "62701").AddressUid;
            entry.IsEPCSEnabled = true;
            entry.IsNewRxEnabled = true;
            Context.SaveChanges();
            // Registers the signing account on the engine under the provider's email with the
            // shared Password and Code.
            EngineFixture.Engine.Signing.AddAccount(Email(provider), Password, Code, true);
            return provider;
        }

        public Address AddAddress(string line1, string city, string state, string zip)
        {
            // Created but not saved; the caller's SaveChanges stores it.
            Address address = Context.CreateObject<Address>();
            address.Address1 = line1;
            address.City = city;
            address.State = state;
            address.Zip = zip;
            return address;
        }

        /// <summary>
        /// A visit of a new patient at the service site with one prescription of the provider: a drug of the
        /// schedule given ("2" to "5"), with its refills, for a pharmacy that takes EPCS or not; or one more
        /// prescription in the visit of another.
        /// </summary>
        public RelVisitMedication AddPrescription(Provider provider, string schedule, short refills, bool epcsPharmacy = true, RelVisitMedication sameVisit = null)
        {
            // Without sameVisit a new patient and visit are made; with it, the prescription joins
            // that visit.
            Visit visit = sameVisit == null ? AddVisit() : sameVisit.Visit;
            // Each call creates its own pharmacy rows, so epcsPharmacy applies to this
            // prescription only.
            MasterPharmacy master = Context.CreateObject<MasterPharmacy>();
            master.PharmacyID = "1400001";
            master.Name = "Corner Pharmacy";
            master.IsEPCSPharmacy = epcsPharmacy;
            ListPharmacy pharmacy = Context.CreateObject<ListPharmacy>();
            pharmacy.MasterPharmacyUid = master.MasterPharmacyUid;
            MedicationSIG sig = Context.CreateObject<MedicationSIG>();
            sig.ProviderUid = provider.PersonUid;
            sig.PharmacyUid = pharmacy.ListPharmacyUid;
            sig.Name = "Oxycodone 5 mg tablet";
            sig.Strength = "5 mg";
            sig.NDC = "00406055201";
            sig.FDB_MEDID = 4321;
            // ScheduleEPCS carries the schedule under test, while ControlledScheduleTag stays CII
            // for every schedule.
            sig.ScheduleEPCS = schedule;
            sig.ControlledScheduleTag = "CII";
            sig.DetailQuantity = "30";
            sig.DetailPatientInstructions = "1 tablet every 6 hours as needed";
            sig.WrittenDate = "20261214";
            sig.RefillQuantity = refills;
            sig.DetailFillInstructions = "Brand only";
            sig.CreatedDateTime = System.DateTime.Now;
            // The pharmacy is set on both the SIG and the prescription.
            RelVisitMedication rvm = Context.CreateObject<RelVisitMedication>();
            rvm.VisitUid = visit.VisitUid;
            rvm.MedicationSIGUid = sig.MedicationSIGUid;
            rvm.PharmacyUid = pharmacy.ListPharmacyUid;
            rvm.Prescribed = true;
            Context.SaveChanges();
            return rvm;
        }

        /// <summary>
        /// Creates the person, gender, patient and visit without saving; the SaveChanges in
        /// AddPrescription stores them.
        /// </summary>
        private Visit AddVisit()
        {
            Person person = Context.CreateObject<Person>();
            person.FirstName = "Pat";
            person.LastName = "Patient";
            person.Address1Uid = AddAddress("9 Elm St", "Springfield", "IL", "62704").AddressUid;
            ListGender gender = Context.CreateObject<ListGender>();
            gender.ANSICode = "F";
            person.GenderUid = gender.ListGenderUid;
            Patient patient = Context.CreateObject<Patient>();
            patient.PersonUid = person.PersonUid;
            Visit visit = Context.CreateObject<Visit>();
            visit.PatientUid = person.PersonUid;
            visit.ServiceSiteUid = ServiceSite;
            return visit;
        }

        /// <summary>The medication signing step for the prescriptions, each marked ready.</summary>
        public EPCSNetMedication Medication(Provider provider, params RelVisitMedication[] prescriptions)
        {
            // Builds the entity list type that EPCSNetMedication takes.
            IEntityObjectList<RelVisitMedication> list = ObjectContext.EntityMapFactory.CreateEntityList<RelVisitMedication>();
            foreach (RelVisitMedication rvm in prescriptions)
            {
                list.Add(rvm);
            }
            // Credentials are entered first and then every prescription is ticked ready, so Sign
            // covers them all unless a test unticks one.
            var signing = SignedWithOTP(new EPCSNetMedication(Server, CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk", "CLINIC", "WS-1",
                provider.PersonUid, list));
            foreach (RelVisitMedication rvm in prescriptions)
            {
                signing.ClickCheckBoxMarkReadyEPCS(rvm.RelVisitMedicationUid.ToString(), true);
            }
            return signing;
        }

        /// <summary>The signing step with the OTP account's password and code entered.</summary>
        public static T SignedWithOTP<T>(T step) where T : EPCSNet
        {
            step.EnterAuthenticationPassword(Password);
            step.EnterAuthenticationPin(Code);
            return step;
        }

        public static string Email(Provider provider)
        {
            // The address embeds the person uid, so accounts on the shared engine never clash
            // between tests.
            return provider.Person.FirstName.ToLower() + "@" + provider.PersonUid.ToString("N") + ".example";
        }

        /// <summary>
        /// Enables EPCS for the provider: the provider's OTP signature, vouched by the administrator's PIN when no
        /// provider has EPCS yet, else by the OTP signature of the voucher given.
        /// </summary>
        public ProviderEPCS EnableEPCS(Provider provider, ProviderEPCS voucher = null)
        {
            var enable = new EPCSNetProvider(Server, CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk", "CLINIC", "WS-1",
                provider.PersonUid, provider, Email(provider), provider.DEA);
            // The provider signs first; the signature is kept and handed to Finish along with the
            // vouch's.
            XElement providerSignature = SignedWithOTP(enable).Sign();
            // Looked up after the provider's Sign, because the vouch steps take this record as
            // their target.
            ProviderEPCS record = new ProviderEPCSFactory(Context).FindObject(provider.PersonUid);
            EPCSNet vouch;
            if (voucher == null)
            {
                // The administrator's vouch gets no OTP entries and is signed as built.
                vouch = new EPCSNetVouchUserPRM(Server, CustomerNumber, "site-1", "admin", "CLINIC", "WS-1", Admin.PersonUid, Admin, record);
            }
            else
            {
                // A voucher provider vouches with its own OTP signature, given the new record as
                // info.
                vouch = SignedWithOTP(new EPCSNetVouchProvider(Server, CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk", "CLINIC", "WS-1",
                    voucher.ProviderUid, voucher, EPCSNet.ProviderEPCSToInfo(record)));
            }
            // The vouch's Sign runs first, then Finish takes both signatures, and only then is the
            // context saved.
            enable.Finish(vouch.Sign(), providerSignature);
            Context.SaveChanges();
            return record;
        }
    }
}
