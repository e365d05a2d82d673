/*
 * Root of an NCPDP SCRIPT message. The version and domain properties become attributes on the
 * Message element, and Header and Body become child elements.
 */
using System.IO;
using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NCPDP
{
    /// <summary>
    /// An NCPDP SCRIPT message; ToString gives its XML.
    /// </summary>
    [XmlRoot("Message", Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class MessageType
    {
        [XmlAttribute]
        public string DatatypesVersion { get; set; }

        [XmlAttribute]
        public string TransportVersion { get; set; }

        [XmlAttribute]
        public TransactionDomain TransactionDomain { get; set; }

        [XmlAttribute]
        public string TransactionVersion { get; set; }

        [XmlAttribute]
        public string StructuresVersion { get; set; }

        [XmlAttribute]
        public string ECLVersion { get; set; }

        public HeaderType Header { get; set; }

        public BodyType Body { get; set; }

        /// <summary>
        /// Builds a new XmlSerializer for the type on every call and writes into a StringWriter.
        /// Because of that, the returned text declares UTF-16 in its XML declaration.
        /// </summary>
        public override string ToString()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(MessageType)).Serialize(writer, this);
            return writer.ToString();
        }
    }
}
