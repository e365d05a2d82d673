/*
 * Maps an inbox message row and carries a typed data object stored as XML in MessageDataXML.
 * Subclasses call Create<T> on creation and DataObject<T> to read their payload. Both fill the
 * shared dataObject cache, and OnSaving writes it back as XML. MessageFactory picks the subclass
 * for each loaded row from its MessageTypeUid.
 */
using System;
using System.Collections.Generic;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// An inbox message; it is read back as the class of its message type.
    /// </summary>
    public class Message : EntityObject
    {
        public Message() : base("Message", "MessageUid")
        {
        }

        public Guid MessageUid
        {
            get { return GetValue<Guid>("MessageUid"); }
            set { SetValue("MessageUid", value); }
        }

        public Guid MessageSubTypeUid
        {
            get { return GetValue<Guid>("MessageSubTypeUid"); }
            set { SetValue("MessageSubTypeUid", value); }
        }

        public string Header
        {
            get { return GetValue<string>("Header"); }
            set { SetValue("Header", value); }
        }

        public DateTime LastModifiedDate
        {
            get { return GetValue<DateTime>("LastModifiedDate"); }
            set { SetValue("LastModifiedDate", value); }
        }

        public DateTime? DateCompletedNull
        {
            get { return GetValue<DateTime?>("DateCompleted"); }
            set { SetValue("DateCompleted", value); }
        }

        /// <summary>
        /// Shared by Create, DataObject and OnSaving. It holds the subtype that was asked for
        /// first, so later calls must use the same T or the cast in DataObject throws.
        /// </summary>
        private object dataObject;

        /// <summary>
        /// Gives a new message its type, its creation time and an empty data object.
        /// </summary>
        protected void Create<T>(Guid messageTypeUid) where T : NonEntityObjects.NonEntityObject, new()
        {
            SetValue("MessageTypeUid", messageTypeUid);
            SetValue("CreatedDateTime", DateTime.Now);
            dataObject = new T { Owner = this };
        }

        /// <summary>
        /// The message's data object, kept as XML in the MessageDataXML column.
        /// </summary>
        protected T DataObject<T>() where T : NonEntityObjects.NonEntityObject, new()
        {
            // Parses only on first access. A DB null column yields a new empty T, never null.
            if (dataObject == null)
            {
                dataObject = IsDBNullValue("MessageDataXML") ? new T { Owner = this } : NonEntityObjects.NonEntityObject.FromXml<T>(this, GetValue<string>("MessageDataXML"));
            }
            return (T)dataObject;
        }

        protected override void OnSaving()
        {
            // Skipped when no payload was ever read or created, so the stored XML stays as it was
            // loaded.
            if (dataObject != null)
            {
                SetValue("MessageDataXML", ((NonEntityObjects.NonEntityObject)dataObject).ToXml());
            }
        }
    }

    public class MessageFactory : ObjectFactory<Message>
    {
        public MessageFactory(ObjectContext context) : base(context)
        {
        }

        protected override Message Instantiate(Dictionary<string, object> row)
        {
            // When the row lacks MessageTypeUid, type stays null and no Equals matches, which
            // gives a plain Message. A row with RxRefillRequestMessageType gives
            // Message_Rx_Refill_Request.
            object type;
            row.TryGetValue("MessageTypeUid", out type);
            if (SystemGuid.EPCSSignatureRightsMessageType.Equals(type))
            {
                return new Message_EPCS_Signature_Rights();
            }
            if (SystemGuid.RxRefillRequestMessageType.Equals(type))
            {
                return new Message_Rx_Refill_Request();
            }
            if (SystemGuid.ElectronicRxChangeRequestMessageType.Equals(type))
            {
                return new Message_Electronic_Rx_Change_Request();
            }
            return new Message();
        }
    }
}
