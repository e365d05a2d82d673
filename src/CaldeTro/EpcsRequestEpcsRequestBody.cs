using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBody
    {

        private object itemField;

        [System.Xml.Serialization.XmlElementAttribute("UiLaunchLogicalAccessRequest", typeof(EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequest))]
        [System.Xml.Serialization.XmlElementAttribute("UiLaunchPrescriberAreaRequest", typeof(EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequest))]
        [System.Xml.Serialization.XmlElementAttribute("UiLaunchSigningRequest", typeof(EpcsRequestEpcsRequestBodyUiLaunchSigningRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsAddInactiveGrantRequest", typeof(EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetEPCSDrugCheckRequest", typeof(EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriberStatusRequest", typeof(EpcsRequestEpcsRequestBodyWsGetPrescriberStatusRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriptionStatusRequest", typeof(EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsInvitePrescriberRequest", typeof(EpcsRequestEpcsRequestBodyWsInvitePrescriberRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsSetUpOrganizationStatusRequest", typeof(EpcsRequestEpcsRequestBodyWsSetUpOrganizationStatusRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsUpdatePrescriptionStatusRequest", typeof(EpcsRequestEpcsRequestBodyWsUpdatePrescriptionStatusRequest))]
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
