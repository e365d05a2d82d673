using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsRequest
    {

        private EpcsResponseEpcsRequestEpcsRequestHeader epcsRequestHeaderField;

        private EpcsResponseEpcsRequestEpcsRequestBody epcsRequestBodyField;

        public EpcsResponseEpcsRequestEpcsRequestHeader EpcsRequestHeader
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

        public EpcsResponseEpcsRequestEpcsRequestBody EpcsRequestBody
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
