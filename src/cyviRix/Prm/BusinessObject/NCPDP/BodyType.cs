/*
 * XML body of an NCPDP SCRIPT message. Item serializes as an Error element, the only body choice
 * declared here.
 */
using System.Xml.Serialization;
using cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT;

namespace cyviRix.Prm.BusinessObject.NCPDP
{
    [XmlType(Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class BodyType
    {
        [XmlElement("Error", typeof(Error))]
        public object Item { get; set; }
    }
}
