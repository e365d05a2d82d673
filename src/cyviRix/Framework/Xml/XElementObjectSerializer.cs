using System.IO;
using System.Xml.Serialization;

namespace cyviRix.Framework.Xml
{
    /// <summary>
    /// Reads an object from XML text.
    /// </summary>
    public static class XElementObjectSerializer
    {
        public static T FromXmlString<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
