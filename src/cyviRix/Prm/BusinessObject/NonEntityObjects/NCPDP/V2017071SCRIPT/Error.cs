using System.Xml.Serialization;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT
{
    /// <summary>
    /// The body of an Error message: what went wrong with the message it answers.
    /// </summary>
    [XmlType(Namespace = "http://www.ncpdp.org/schema/SCRIPT")]
    public class Error
    {
        public TransactionErrorCode Code { get; set; }

        public string Description { get; set; }
    }
}
