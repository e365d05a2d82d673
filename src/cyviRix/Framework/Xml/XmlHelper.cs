using System.IO;
using System.Xml.Serialization;

namespace cyviRix.Framework.Xml
{
    /// <summary>
    /// Writes an object as XML text.
    /// </summary>
    public class XmlHelper<T>
    {
        public string Serialize(T obj)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, obj);
            return writer.ToString();
        }
    }
}
