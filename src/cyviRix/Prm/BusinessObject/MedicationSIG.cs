/*
 * Entity object for one prescription line. It holds the drug identifiers, strength, schedule
 * fields, quantities, instructions, dates and flags. Related records are reached through lookups:
 * the prescriber by ProviderUid, the practice pharmacy entry by PharmacyUid, and the SIGDetail
 * children by MedicationSIGUid. The static ScheduleTag2Code turns a controlled-schedule tag text
 * into the code paired with it in the DEAScheduleCodes table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A prescription line: the drug, its schedule and the directions.
    /// </summary>
    public class MedicationSIG : EntityObject
    {
        /// <summary>
        /// Holds the column name as a constant, so other code can refer to the Name column without
        /// repeating the literal.
        /// </summary>
        public static class ColumnNames
        {
            public const string Name = "Name";
        }

        public MedicationSIG() : base("MedicationSIG", "MedicationSIGUid")
        {
        }

        public Guid MedicationSIGUid
        {
            get { return GetValue<Guid>("MedicationSIGUid"); }
            set { SetValue("MedicationSIGUid", value); }
        }

        public Guid ProviderUid
        {
            get { return GetValue<Guid>("ProviderUid"); }
            set { SetValue("ProviderUid", value); }
        }

        public Guid PharmacyUid
        {
            get { return GetValue<Guid>("PharmacyUid"); }
            set { SetValue("PharmacyUid", value); }
        }

        public int FDB_MEDID
        {
            get { return GetValue<int>("FDB_MEDID"); }
            set { SetValue("FDB_MEDID", value); }
        }

        public int FDB_MNID
        {
            get { return GetValue<int>("FDB_MNID"); }
            set { SetValue("FDB_MNID", value); }
        }

        public string NDC
        {
            get { return GetValue<string>("NDC"); }
            set { SetValue("NDC", value); }
        }

        public string Name
        {
            get { return GetValue<string>("Name"); }
            set { SetValue("Name", value); }
        }

        public string Strength
        {
            get { return GetValue<string>("Strength"); }
            set { SetValue("Strength", value); }
        }

        public string ScheduleEPCS
        {
            get { return GetValue<string>("ScheduleEPCS"); }
            set { SetValue("ScheduleEPCS", value); }
        }

        public string ControlledScheduleTag
        {
            get { return GetValue<string>("ControlledScheduleTag"); }
            set { SetValue("ControlledScheduleTag", value); }
        }

        public string FederalDEAClassCode
        {
            get { return GetValue<string>("FederalDEAClassCode"); }
            set { SetValue("FederalDEAClassCode", value); }
        }

        public string AuthorCode
        {
            get { return GetValue<string>("AuthorCode"); }
            set { SetValue("AuthorCode", value); }
        }

        public string DetailQuantity
        {
            get { return GetValue<string>("DetailQuantity"); }
            set { SetValue("DetailQuantity", value); }
        }

        public string DetailPatientInstructions
        {
            get { return GetValue<string>("DetailPatientInstructions"); }
            set { SetValue("DetailPatientInstructions", value); }
        }

        public string DetailFillInstructions
        {
            get { return GetValue<string>("DetailFillInstructions"); }
            set { SetValue("DetailFillInstructions", value); }
        }

        /// <summary>
        /// WrittenDate and EarliestFillDate are stored and returned as text. No date parsing or
        /// format check happens here.
        /// </summary>
        public string WrittenDate
        {
            get { return GetValue<string>("WrittenDate"); }
            set { SetValue("WrittenDate", value); }
        }

        public string EarliestFillDate
        {
            get { return GetValue<string>("EarliestFillDate"); }
            set { SetValue("EarliestFillDate", value); }
        }

        /// <summary>
        /// RefillQuantity and RefillQuantityNull share the "RefillQuantity" column, just as
        /// FDB_MNID and FDB_MNIDNull share "FDB_MNID". Writing through either member of a pair
        /// changes the other.
        /// </summary>
        public short RefillQuantity
        {
            get { return GetValue<short>("RefillQuantity"); }
            set { SetValue("RefillQuantity", value); }
        }

        public DateTime CreatedDateTime
        {
            get { return GetValue<DateTime>("CreatedDateTime"); }
            set { SetValue("CreatedDateTime", value); }
        }

        public bool IsAdministered
        {
            get { return GetValue<bool>("IsAdministered"); }
            set { SetValue("IsAdministered", value); }
        }

        public bool IsRevised
        {
            get { return GetValue<bool>("IsRevised"); }
            set { SetValue("IsRevised", value); }
        }

        public bool IsSampleGiven
        {
            get { return GetValue<bool>("IsSampleGiven"); }
            set { SetValue("IsSampleGiven", value); }
        }

        public int? FDB_MNIDNull
        {
            get { return GetValue<int?>("FDB_MNID"); }
            set { SetValue("FDB_MNID", value); }
        }

        public short? RefillQuantityNull
        {
            get { return GetValue<short?>("RefillQuantity"); }
            set { SetValue("RefillQuantity", value); }
        }

        public Provider Provider
        {
            get { return GetRelated<Provider>(ProviderUid); }
        }

        /// <summary>
        /// This returns the ListPharmacy entry, not the directory record. The MasterPharmacy is
        /// reached through that entry's MasterPharmacy property.
        /// </summary>
        public ListPharmacy Pharmacy
        {
            get { return GetRelated<ListPharmacy>(PharmacyUid); }
        }

        /// <summary>
        /// The children are loaded by MedicationSIGUid on every read.
        /// </summary>
        public IEntityObjectList<SIGDetail> SIGDetailMedicationSIG
        {
            get { return GetChildren<SIGDetail>("MedicationSIGUid", MedicationSIGUid); }
        }

        /// <summary>
        /// Each read loads the whole child list and takes its first element in the order the list
        /// gives. It returns null when the line has no SIGDetail.
        /// </summary>
        public SIGDetail FirstSIGDetail
        {
            get { return SIGDetailMedicationSIG.FirstOrDefault(); }
        }

        /// <summary>
        /// The lookup ignores case, so "cii" and "CII" find the same entry.
        /// </summary>
        private static readonly Dictionary<string, string> DEAScheduleCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "CI", "C48672" },
            { "CII", "C48675" },
            { "CIII", "C48676" },
            { "CIV", "C48677" },
            { "CV", "C48679" }
        };

        /// <summary>
        /// The NCPDP DEA schedule code of a controlled-substance tag (CI to CV); null for a drug that is not controlled.
        /// </summary>
        public static string ScheduleTag2Code(string controlledScheduleTag)
        {
            string code;
            // Null input returns null. Otherwise hyphens are removed and then outer spaces are
            // trimmed before the lookup. For example, " C-II " becomes "CII" and returns the code
            // paired with "CII". Text with inner spaces, such as "C II", or an unlisted tag such
            // as "CVI", finds no entry and returns null.
            return controlledScheduleTag != null && DEAScheduleCodes.TryGetValue(controlledScheduleTag.Replace("-", "").Trim(), out code) ? code : null;
        }
    }
}
