using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public enum EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestInPersonIDP
    {

        y,

        n,
    }
}
