/*
 * A Message subtype whose payload is a MessageChangeRxData. OnCreated stamps the change-request
 * type uid and an empty payload, and MessageDataXML reads the cached payload through DataObject.
 */
using System;
using Neo.Core;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A change request from a pharmacy.
    /// </summary>
    public class Message_Electronic_Rx_Change_Request : Message
    {
        public MessageChangeRxData MessageDataXML
        {
            get { return DataObject<MessageChangeRxData>(); }
        }

        protected override void OnCreated()
        {
            Create<MessageChangeRxData>(SystemGuid.ElectronicRxChangeRequestMessageType);
        }
    }
}
