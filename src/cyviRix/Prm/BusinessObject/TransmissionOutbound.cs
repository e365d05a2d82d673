/*
 * Models an outbound transmission as typed properties over the EntityObject base. Each property
 * reads and writes one value through GetValue/SetValue, using its own name as the key string, so
 * renaming a property does not rename the value it stores. The nested Statuss enumeration types
 * the Status property. The factory only ties the entity type to an ObjectContext.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// An outbound transmission; also the log of a synchronous call to the integration engine.
    /// </summary>
    public class TransmissionOutbound : EntityObject
    {
        /// <summary>
        /// The second argument is the key name, which is the same string the
        /// TransmissionOutboundUid property reads and writes.
        /// </summary>
        public TransmissionOutbound() : base("TransmissionOutbound", "TransmissionOutboundUid")
        {
        }

        public Guid TransmissionOutboundUid
        {
            get { return GetValue<Guid>("TransmissionOutboundUid"); }
            set { SetValue("TransmissionOutboundUid", value); }
        }

        public Statuss Status
        {
            get { return GetValue<Statuss>("Status"); }
            set { SetValue("Status", value); }
        }

        public string TransmissionType
        {
            get { return GetValue<string>("TransmissionType"); }
            set { SetValue("TransmissionType", value); }
        }

        public string Description
        {
            get { return GetValue<string>("Description"); }
            set { SetValue("Description", value); }
        }

        public int NumberOfTransmissionAttempts
        {
            get { return GetValue<int>("NumberOfTransmissionAttempts"); }
            set { SetValue("NumberOfTransmissionAttempts", value); }
        }

        public DateTime EnqueuedTimestamp
        {
            get { return GetValue<DateTime>("EnqueuedTimestamp"); }
            set { SetValue("EnqueuedTimestamp", value); }
        }

        public DateTime NextSendAttempt
        {
            get { return GetValue<DateTime>("NextSendAttempt"); }
            set { SetValue("NextSendAttempt", value); }
        }

        public DateTime LastTransmissionAttempt
        {
            get { return GetValue<DateTime>("LastTransmissionAttempt"); }
            set { SetValue("LastTransmissionAttempt", value); }
        }

        public DateTime SuccessfulTransmissionTimestamp
        {
            get { return GetValue<DateTime>("SuccessfulTransmissionTimestamp"); }
            set { SetValue("SuccessfulTransmissionTimestamp", value); }
        }

        public DateTime LastModifiedDate
        {
            get { return GetValue<DateTime>("LastModifiedDate"); }
            set { SetValue("LastModifiedDate", value); }
        }

        /// <summary>
        /// RawMessage and TransmissionControlXML are stored as plain strings, and this class never
        /// parses or checks their XML.
        /// </summary>
        public string RawMessage
        {
            get { return GetValue<string>("RawMessage"); }
            set { SetValue("RawMessage", value); }
        }

        public string TransmissionControlXML
        {
            get { return GetValue<string>("TransmissionControlXML"); }
            set { SetValue("TransmissionControlXML", value); }
        }

        public string LastError
        {
            get { return GetValue<string>("LastError"); }
            set { SetValue("LastError", value); }
        }

        /// <summary>
        /// COMPLETED is the name the queue reads for a completed transmission; Complete is the same status.
        /// </summary>
        public enum Statuss
        {
            /// <summary>
            /// Members without an explicit value number by their order from 0: Processed is 0,
            /// InProcess is 1 and Complete is 2.
            /// </summary>
            Processed,
            InProcess,
            Complete,
            /// <summary>
            /// COMPLETED shares the value 2 with Complete, so Enum.Parse of either name gives the
            /// same member, and a switch may list only one of them.
            /// </summary>
            COMPLETED = Complete,
            /// <summary>
            /// Failed takes the preceding value plus one, which makes it 3; inserting a member
            /// above it would shift that number.
            /// </summary>
            Failed
        }
    }

    /// <summary>
    /// Adds nothing to ObjectFactory&lt;TransmissionOutbound&gt; except a constructor that passes
    /// the ObjectContext on.
    /// </summary>
    public class TransmissionOutboundFactory : ObjectFactory<TransmissionOutbound>
    {
        public TransmissionOutboundFactory(ObjectContext context) : base(context)
        {
        }
    }
}
