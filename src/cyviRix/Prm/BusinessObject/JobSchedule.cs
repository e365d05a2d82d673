/*
 * Entity object for a scheduled job, holding a time-base uid and a repeat interval.
 * JobScheduleFactory is the typed factory for it over an ObjectContext.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A scheduled job and how often it runs.
    /// </summary>
    public class JobSchedule : EntityObject
    {
        public JobSchedule() : base("JobSchedule", "JobScheduleUid")
        {
        }

        public Guid JobScheduleTimeBaseUid
        {
            get { return GetValue<Guid>("JobScheduleTimeBaseUid"); }
            set { SetValue("JobScheduleTimeBaseUid", value); }
        }

        /// <summary>
        /// The interval is kept as raw text. Nothing here parses or checks it.
        /// </summary>
        public string JobRepeatInterval
        {
            get { return GetValue<string>("JobRepeatInterval"); }
            set { SetValue("JobRepeatInterval", value); }
        }
    }

    public class JobScheduleFactory : ObjectFactory<JobSchedule>
    {
        public JobScheduleFactory(ObjectContext context) : base(context)
        {
        }
    }
}
