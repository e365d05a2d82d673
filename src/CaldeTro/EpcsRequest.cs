using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "urn:jalrabex.com:epcsapi:v1_0", IsNullable = false)]
    public class EpcsRequest
    {

        private EpcsRequestEpcsRequestHeader epcsRequestHeaderField;

        private EpcsRequestEpcsRequestBody epcsRequestBodyField;

        public EpcsRequestEpcsRequestHeader EpcsRequestHeader
        {
            get
            {
                return this.epcsRequestHeaderField;
            }
            set
            {
                this.epcsRequestHeaderField = value;
            }
        }

        public EpcsRequestEpcsRequestBody EpcsRequestBody
        {
            get
            {
                return this.epcsRequestBodyField;
            }
            set
            {
                this.epcsRequestBodyField = value;
            }
        }
    }
}
