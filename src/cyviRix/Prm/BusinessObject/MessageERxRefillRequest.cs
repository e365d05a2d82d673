using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A refill request received for a prescribed medication, as its SCRIPT message.
    /// </summary>
    public class MessageERxRefillRequest : EntityObject
    {
        public MessageERxRefillRequest() : base("MessageERxRefillRequest", "MessageERxRefillRequestUid")
        {
        }

        public Guid RelVisitMedicationUid
        {
            get { return GetValue<Guid>("RelVisitMedicationUid"); }
            set { SetValue("RelVisitMedicationUid", value); }
        }

        public string MessageXML
        {
            get { return GetValue<string>("MessageXML"); }
            set { SetValue("MessageXML", value); }
        }
    }
}
