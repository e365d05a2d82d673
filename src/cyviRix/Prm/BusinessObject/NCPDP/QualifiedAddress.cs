using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NCPDP
{
    /// <summary>
    /// The address of a sender or receiver, and what kind of identifier it is.
    /// </summary>
    [XmlType(Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class QualifiedAddress
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute]
        public AddressTypeQualifier Qualifier { get; set; }
    }
}
