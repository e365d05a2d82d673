using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT
{
    /// <summary>
    /// The software that sent a message.
    /// </summary>
    [XmlType(Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class SenderSoftware
    {
        public string SenderSoftwareDeveloper { get; set; }
    }
}
