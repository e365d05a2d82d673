using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsRequestEpcsRequestBody
    {

        private object itemField;

        [System.Xml.Serialization.XmlElementAttribute("UiLaunchLogicalAccessRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequest))]
        [System.Xml.Serialization.XmlElementAttribute("UiLaunchPrescriberAreaRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequest))]
        [System.Xml.Serialization.XmlElementAttribute("UiLaunchSigningRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyUiLaunchSigningRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsAddInactiveGrantRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsAddInactiveGrantRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsDisableTokenRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsDisableTokenRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetEPCSDrugCheckRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriberStatusRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsGetPrescriberStatusRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriberTokenRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsGetPrescriberTokenRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsGetPrescriptionStatusRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsInvitePrescriberRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsInvitePrescriberRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsSetUpOrganizationStatusRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsSetUpOrganizationStatusRequest))]
        [System.Xml.Serialization.XmlElementAttribute("WsUpdatePrescriptionStatusRequest", typeof(EpcsResponseEpcsRequestEpcsRequestBodyWsUpdatePrescriptionStatusRequest))]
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
