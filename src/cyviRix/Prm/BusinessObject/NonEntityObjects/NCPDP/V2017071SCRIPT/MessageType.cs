using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT
{
    /// <summary>
    /// An NCPDP SCRIPT 2017071 message, read for its header.
    /// </summary>
    [XmlRoot("Message", Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class MessageType
    {
        public HeaderType Header { get; set; }
    }
}
