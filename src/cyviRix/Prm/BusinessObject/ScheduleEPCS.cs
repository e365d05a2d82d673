/*
 * Maps a stored EPCS schedule answer keyed by ScheduleEPCSUid and tied to a medid, a prescriber
 * state code and a pharmacy id. It keeps state and DEA schedules, pharmacy note rules and the drug
 * name. ColumnNames gives the key and those three columns as constants. OnSaving stamps
 * LastModifiedDate on every save, and the factory adds nothing to ObjectFactory.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A cached answer of the EPCS drug check: the schedule of a drug for a state and pharmacy.
    /// </summary>
    public class ScheduleEPCS : EntityObject
    {
        public static class ColumnNames
        {
            public const string ScheduleEPCSUid = "ScheduleEPCSUid";
            public const string medid = "medid";
            public const string PrescriberStateCode = "PrescriberStateCode";
            public const string PharmacyID = "PharmacyID";
        }

        public ScheduleEPCS() : base("ScheduleEPCS", "ScheduleEPCSUid")
        {
        }

        public Guid ScheduleEPCSUid
        {
            get { return GetValue<Guid>("ScheduleEPCSUid"); }
            set { SetValue("ScheduleEPCSUid", value); }
        }

        public int medid
        {
            get { return GetValue<int>("medid"); }
            set { SetValue("medid", value); }
        }

        public string PrescriberStateCode
        {
            get { return GetValue<string>("PrescriberStateCode"); }
            set { SetValue("PrescriberStateCode", value); }
        }

        public string PharmacyID
        {
            get { return GetValue<string>("PharmacyID"); }
            set { SetValue("PharmacyID", value); }
        }

        /// <summary>
        /// Schedule and DEASchedule are separate columns, so a drug can carry a schedule here that
        /// differs from its DEA schedule.
        /// </summary>
        public short Schedule
        {
            get { return GetValue<short>("Schedule"); }
            set { SetValue("Schedule", value); }
        }

        public short DEASchedule
        {
            get { return GetValue<short>("DEASchedule"); }
            set { SetValue("DEASchedule", value); }
        }

        public string PharmacyNotePrefix
        {
            get { return GetValue<string>("PharmacyNotePrefix"); }
            set { SetValue("PharmacyNotePrefix", value); }
        }

        public string PharmacyNoteDescription
        {
            get { return GetValue<string>("PharmacyNoteDescription"); }
            set { SetValue("PharmacyNoteDescription", value); }
        }

        public string DrugName
        {
            get { return GetValue<string>("DrugName"); }
            set { SetValue("DrugName", value); }
        }

        public DateTime LastModifiedDate
        {
            get { return GetValue<DateTime>("LastModifiedDate"); }
            set { SetValue("LastModifiedDate", value); }
        }

        /// <summary>
        /// Nullable, so a row with no stored minimum note length reads as null, which is distinct
        /// from zero.
        /// </summary>
        public short? PharmacyNoteMinLengthNull
        {
            get { return GetValue<short?>("PharmacyNoteMinLength"); }
            set { SetValue("PharmacyNoteMinLength", value); }
        }

        protected override void OnSaving()
        {
            // Uses local time from DateTime.Now, not UTC, and overwrites any value a caller set
            // before saving.
            LastModifiedDate = DateTime.Now;
        }
    }

    public class ScheduleEPCSFactory : ObjectFactory<ScheduleEPCS>
    {
        public ScheduleEPCSFactory(ObjectContext context) : base(context)
        {
        }
    }
}
