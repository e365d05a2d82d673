using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.FrameworkBO.Services.NCPDP
{
    public class PrescribeService : IPrescribeService
    {
        /// <summary>
        /// The text as it is signed and sent: control characters dropped, runs of white space made one
        /// space, and trimmed. Null stays null.
        /// </summary>
        public string Scrub(string value)
        {
            if (value == null)
            {
                return null;
            }
            string printable = new string(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            return Regex.Replace(printable, @"\s+", " ").Trim();
        }

        public MessageRxRefillData.RxRefillItem GetRxRefillItem(TransmissionOutbound outbound)
        {
            Message_Rx_Refill_Request message = FindMessage(outbound, "/RxRefill/MessageUid") as Message_Rx_Refill_Request;
            return message == null ? null : message.MessageDataXML.Item;
        }

        public MessageChangeRxData.ChangeRxItem GetChangeRxItem(TransmissionOutbound outbound)
        {
            Message_Electronic_Rx_Change_Request message = FindMessage(outbound, "/ChangeRx/MessageUid") as Message_Electronic_Rx_Change_Request;
            return message == null ? null : message.MessageDataXML.Item;
        }

        /// <summary>
        /// The message whose uid the transmission's control XML holds at the path; null when there is none.
        /// </summary>
        private static Message FindMessage(TransmissionOutbound outbound, string xpath)
        {
            if (outbound == null || string.IsNullOrEmpty(outbound.TransmissionControlXML))
            {
                return null;
            }
            XElement uid = XDocument.Parse(outbound.TransmissionControlXML).XPathSelectElement(xpath);
            Guid messageUid;
            return uid != null && Guid.TryParse(uid.Value, out messageUid) ? new MessageFactory(outbound.Context).FindObject(messageUid) : null;
        }
    }
}
