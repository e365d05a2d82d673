using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest
    {

        private EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType[] ePCSDrugCheckRequestListTypeField;

        [System.Xml.Serialization.XmlArrayItemAttribute("EPCSDrugPermissionStatusType", IsNullable = false)]
        public EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType[] EPCSDrugCheckRequestListType
        {
            get
            {
                return this.ePCSDrugCheckRequestListTypeField;
            }
            set
            {
                this.ePCSDrugCheckRequestListTypeField = value;
            }
        }
    }
}
