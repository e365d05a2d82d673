using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseHeader
    {

        private string serverNameField;

        private string epcsApiVersionField;

        private EpcsResponseEpcsResponseHeaderServerVersion serverVersionField;

        private string dateField;

        public string ServerName
        {
            get
            {
                return this.serverNameField;
            }
            set
            {
                this.serverNameField = value;
            }
        }

        public string EpcsApiVersion
        {
            get
            {
                return this.epcsApiVersionField;
            }
            set
            {
                this.epcsApiVersionField = value;
            }
        }

        public EpcsResponseEpcsResponseHeaderServerVersion ServerVersion
        {
            get
            {
                return this.serverVersionField;
            }
            set
            {
                this.serverVersionField = value;
            }
        }

        public string Date
        {
            get
            {
                return this.dateField;
            }
            set
            {
                this.dateField = value;
            }
        }
    }
}
