/*
 * XML header of an NCPDP SCRIPT message. It holds sender and receiver addresses, message and
 * related message ids, send time and the prescriber order number, all serialized in the SCRIPT
 * namespace.
 */
using System;
using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NCPDP
{
    [XmlType(Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class HeaderType
    {
        public QualifiedAddress To { get; set; }

        public QualifiedAddress From { get; set; }

        public string MessageID { get; set; }

        public string RelatesToMessageID { get; set; }

        public DateTime SentTime { get; set; }

        public string PrescriberOrderNumber { get; set; }
    }
}
