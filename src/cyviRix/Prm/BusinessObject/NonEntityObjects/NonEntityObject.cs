using System.IO;
using System.Xml.Serialization;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects
{
    /// <summary>
    /// A data object kept as XML in a column of its owning entity. A change to it is written back
    /// when the owner is saved after SetChanged(true).
    /// </summary>
    public abstract class NonEntityObject
    {
        [XmlIgnore]
        public EntityObject Owner { get; set; }

        public void SetChanged(bool changed)
        {
            Owner.SetChanged(changed);
        }

        public static T FromXml<T>(EntityObject owner, string xml) where T : NonEntityObject
        {
            T data = (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
            data.Owner = owner;
            return data;
        }

        public string ToXml()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(GetType()).Serialize(writer, this);
            return writer.ToString();
        }
    }
}
