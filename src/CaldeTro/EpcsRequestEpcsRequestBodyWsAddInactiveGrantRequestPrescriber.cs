using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriber
    {

        private string npiField;

        private EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriberDea[] deaListField;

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

        [System.Xml.Serialization.XmlArrayItemAttribute("Dea", IsNullable = false)]
        public EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriberDea[] DeaList
        {
            get
            {
                return this.deaListField;
            }
            set
            {
                this.deaListField = value;
            }
        }
    }
}
