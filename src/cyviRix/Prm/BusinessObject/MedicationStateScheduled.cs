/*
 * Maps one row of the MedicationStateScheduled table to an entity with a uid key, a state string
 * and a short schedule number. Each property reads and writes its own column by name through the
 * base class's GetValue and SetValue.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A state's schedule of a drug.
    /// </summary>
    public class MedicationStateScheduled : EntityObject
    {
        public MedicationStateScheduled() : base("MedicationStateScheduled", "MedicationStateScheduledUid")
        {
        }

        public Guid MedicationStateScheduledUid
        {
            get { return GetValue<Guid>("MedicationStateScheduledUid"); }
            set { SetValue("MedicationStateScheduledUid", value); }
        }

        public short Schedule
        {
            get { return GetValue<short>("Schedule"); }
            set { SetValue("Schedule", value); }
        }

        public string State
        {
            get { return GetValue<string>("State"); }
            set { SetValue("State", value); }
        }
    }
}
