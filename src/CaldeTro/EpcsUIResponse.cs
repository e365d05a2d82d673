using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "urn:jalrabex.com:epcsapi:v1_0", IsNullable = false)]
    public class EpcsUIResponse
    {

        private string uRLField;

        private EpcsUIResponseFormVariable[] formVariablesField;

        public string URL
        {
            get
            {
                return this.uRLField;
            }
            set
            {
                this.uRLField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("FormVariable", IsNullable = false)]
        public EpcsUIResponseFormVariable[] FormVariables
        {
            get
            {
                return this.formVariablesField;
            }
            set
            {
                this.formVariablesField = value;
            }
        }
    }
}
