using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "urn:jalrabex.com:epcsapi:v1_0", IsNullable = false)]
    public class EpcsResponse
    {

        private EpcsResponseEpcsResponseHeader epcsResponseHeaderField;

        private EpcsResponseEpcsRequest epcsRequestField;

        private EpcsResponseEpcsResponseBody epcsResponseBodyField;

        public EpcsResponseEpcsResponseHeader EpcsResponseHeader
        {
            get
            {
                return this.epcsResponseHeaderField;
            }
            set
            {
                this.epcsResponseHeaderField = value;
            }
        }

        public EpcsResponseEpcsRequest EpcsRequest
        {
            get
            {
                return this.epcsRequestField;
            }
            set
            {
                this.epcsRequestField = value;
            }
        }

        public EpcsResponseEpcsResponseBody EpcsResponseBody
        {
            get
            {
                return this.epcsResponseBodyField;
            }
            set
            {
                this.epcsResponseBodyField = value;
            }
        }
    }
}
