using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrantSetPrescriberGrantStatusAtOrg
    {

        private string deaNumberField;

        private EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrantSetPrescriberGrantStatusAtOrgSetGrantStatus setGrantStatusField;

        public string DeaNumber
        {
            get
            {
                return this.deaNumberField;
            }
            set
            {
                this.deaNumberField = value;
            }
        }

        public EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrantSetPrescriberGrantStatusAtOrgSetGrantStatus SetGrantStatus
        {
            get
            {
                return this.setGrantStatusField;
            }
            set
            {
                this.setGrantStatusField = value;
            }
        }
    }
}
