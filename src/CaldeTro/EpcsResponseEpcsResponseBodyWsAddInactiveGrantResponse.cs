using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponse
    {

        private EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponseError[] errorListField;

        [System.Xml.Serialization.XmlArrayItemAttribute("Error", IsNullable = false)]
        public EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponseError[] ErrorList
        {
            get
            {
                return this.errorListField;
            }
            set
            {
                this.errorListField = value;
            }
        }
    }
}
