/*
 * Maps a link row from a drug name uid to a MedicationStateScheduled uid, and
 * MedicationStateScheduled loads the linked schedule row. ColumnNames exposes the DrugNameUid
 * column name as a constant, so callers need not repeat the string.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// Links a drug name to its state schedule.
    /// </summary>
    public class RelMedicationStateScheduledDrugName : EntityObject
    {
        public static class ColumnNames
        {
            public const string DrugNameUid = "DrugNameUid";
        }

        public RelMedicationStateScheduledDrugName() : base("RelMedicationStateScheduledDrugName", "RelMedicationStateScheduledDrugNameUid")
        {
        }

        public Guid DrugNameUid
        {
            get { return GetValue<Guid>("DrugNameUid"); }
            set { SetValue("DrugNameUid", value); }
        }

        public Guid MedicationStateScheduledUid
        {
            get { return GetValue<Guid>("MedicationStateScheduledUid"); }
            set { SetValue("MedicationStateScheduledUid", value); }
        }

        public MedicationStateScheduled MedicationStateScheduled
        {
            get { return GetRelated<MedicationStateScheduled>(MedicationStateScheduledUid); }
        }
    }
}
