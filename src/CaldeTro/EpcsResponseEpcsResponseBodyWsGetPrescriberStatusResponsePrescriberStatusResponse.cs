using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponse
    {

        private string npiField;

        private EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus statusField;

        private EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrant[] prescriberGrantListField;

        public string Npi
        {
            get
            {
                return this.npiField;
            }
            set
            {
                this.npiField = value;
            }
        }

        public EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("PrescriberGrant", IsNullable = false)]
        public EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrant[] PrescriberGrantList
        {
            get
            {
                return this.prescriberGrantListField;
            }
            set
            {
                this.prescriberGrantListField = value;
            }
        }
    }
}
