using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponse
    {

        private EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType[] ePCSDrugCheckResponseListTypeField;

        [System.Xml.Serialization.XmlArrayItemAttribute("EPCSDrugPermissionStatusType", IsNullable = false)]
        public EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType[] EPCSDrugCheckResponseListType
        {
            get
            {
                return this.ePCSDrugCheckResponseListTypeField;
            }
            set
            {
                this.ePCSDrugCheckResponseListTypeField = value;
            }
        }
    }
}
