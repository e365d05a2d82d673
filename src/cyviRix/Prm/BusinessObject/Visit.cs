/*
 * Maps a visit onto EntityObject values keyed by VisitUid. It reaches its patient through
 * GetRelated on PatientUid, and its medication links through GetChildren, which it passes the
 * column name VisitUid and this visit's uid.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// An encounter of a patient at a service site.
    /// </summary>
    public class Visit : EntityObject
    {
        public Visit() : base("Visit", "VisitUid")
        {
        }

        public Guid VisitUid
        {
            get { return GetValue<Guid>("VisitUid"); }
            set { SetValue("VisitUid", value); }
        }

        public Guid ServiceSiteUid
        {
            get { return GetValue<Guid>("ServiceSiteUid"); }
            set { SetValue("ServiceSiteUid", value); }
        }

        public Guid PatientUid
        {
            get { return GetValue<Guid>("PatientUid"); }
            set { SetValue("PatientUid", value); }
        }

        public Patient Patient
        {
            get { return GetRelated<Patient>(PatientUid); }
        }

        public IEntityObjectList<RelVisitMedication> RelVisitMedicationVisit
        {
            // Calls GetChildren on every read with the current VisitUid, so changing VisitUid
            // changes which links the next read asks for.
            get { return GetChildren<RelVisitMedication>("VisitUid", VisitUid); }
        }
    }
}
