using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// An inbound transmission: the raw message and the outbound request it answers.
    /// </summary>
    public class TransmissionData : EntityObject
    {
        public TransmissionData() : base("TransmissionData", "TransmissionDataUid")
        {
        }

        public string RawMessage
        {
            get { return GetValue<string>("RawMessage"); }
            set { SetValue("RawMessage", value); }
        }

        public string RequestId
        {
            get { return GetValue<string>("RequestId"); }
            set { SetValue("RequestId", value); }
        }
    }
}
