using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using cyviRix.Framework.Interfaces;
using log4net;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject.NCPDP
{
    /// <summary>
    /// An NCPDP SCRIPT message answering an outbound transmission: which message it is, and the
    /// recording of an Error message as the transmission's inbound answer.
    /// </summary>
    public class eRxMessageXML_V6R1 : IDisposable
    {
        private string messageXml;

        /// <summary>
        /// The name of the body's message: NewRx, Status, Verify, Error and so on.
        /// </summary>
        public string MessageType { get; private set; }

        /// <summary>
        /// Reads the message. The database, the options object and the flag are accepted for the
        /// callers that pass them; the log receives what was read.
        /// </summary>
        public void LoadXML(IDBContext dbContext, TransmissionOutbound outbound, object options, string xml, bool validate, ILog logger)
        {
            XElement body = XDocument.Parse(xml).Root.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
            messageXml = xml;
            MessageType = body == null ? null : body.Elements().Select(e => e.Name.LocalName).FirstOrDefault();
            logger.Info("Loaded NCPDP " + MessageType + " message" + (outbound == null ? "" : " for transmission " + outbound.TransmissionOutboundUid));
        }

        /// <summary>
        /// Records the loaded message as the inbound answer to the outbound transmission, in the
        /// caller's context: the envelope carries it as Base64, and RequestId names the transmission.
        /// </summary>
        public void CreateSendErrorMessage(ObjectContext context, TransmissionOutbound outbound, TransmissionOutbound relatedOutbound, string errorDescription)
        {
            TransmissionData inbound = context.CreateObject<TransmissionData>();
            inbound.RequestId = outbound.TransmissionOutboundUid.ToString();
            inbound.RawMessage = new XElement("Response",
                new XElement("RelatesTo", relatedOutbound.TransmissionOutboundUid.ToString()),
                new XElement("Error", errorDescription),
                new XElement("ParsedContent", Convert.ToBase64String(Encoding.UTF8.GetBytes(messageXml)))).ToString();
        }

        public void Dispose()
        {
            messageXml = null;
        }
    }
}
