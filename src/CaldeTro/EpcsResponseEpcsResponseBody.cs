using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBody
    {

        private object itemField;

        [System.Xml.Serialization.XmlElementAttribute("WsAddInactiveGrantResponse", typeof(EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponse))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetEPCSDrugCheckResponse", typeof(EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponse))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriberStatusResponse", typeof(EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponse))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriptionStatusResponse", typeof(EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponse))]
        [System.Xml.Serialization.XmlElementAttribute("WsInvitePrescriberResponse", typeof(EpcsResponseEpcsResponseBodyWsInvitePrescriberResponse))]
        [System.Xml.Serialization.XmlElementAttribute("WsSetUpOrganizationStatusResponse", typeof(EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponse))]
        public object Item
        {
            get
            {
                return this.itemField;
            }
            set
            {
                this.itemField = value;
            }
        }
    }
}
