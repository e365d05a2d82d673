using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The transmission settings of a message type; its key is the message type uid.
    /// </summary>
    public class TransmissionConfiguration : EntityObject
    {
        public TransmissionConfiguration() : base("TransmissionConfiguration", "TransmissionConfigurationUid")
        {
        }

        public int MaxSendAttempts
        {
            get { return GetValue<int>("MaxSendAttempts"); }
            set { SetValue("MaxSendAttempts", value); }
        }
    }

    public class TransmissionConfigurationFactory : ObjectFactory<TransmissionConfiguration>
    {
        public TransmissionConfigurationFactory(ObjectContext context) : base(context)
        {
        }
    }
}
