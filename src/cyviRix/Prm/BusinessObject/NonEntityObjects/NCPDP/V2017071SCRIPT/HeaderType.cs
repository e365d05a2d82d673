/*
 * A SCRIPT header type in this namespace that serializes only the SenderSoftware element.
 */
using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT
{
    [XmlType(Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class HeaderType
    {
        public SenderSoftware SenderSoftware { get; set; }
    }
}
