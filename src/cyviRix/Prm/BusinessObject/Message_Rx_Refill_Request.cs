/*
 * A Message subtype whose payload is a MessageRxRefillData. OnCreated stamps the refill-request
 * type uid and an empty payload, and MessageDataXML reads the cached payload through DataObject.
 */
using System;
using Neo.Core;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A refill request from a pharmacy.
    /// </summary>
    public class Message_Rx_Refill_Request : Message
    {
        public MessageRxRefillData MessageDataXML
        {
            get { return DataObject<MessageRxRefillData>(); }
        }

        protected override void OnCreated()
        {
            Create<MessageRxRefillData>(SystemGuid.RxRefillRequestMessageType);
        }
    }
}
