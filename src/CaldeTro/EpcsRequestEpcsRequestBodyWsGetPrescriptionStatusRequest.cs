using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest
    {

        private EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequestPrescriptionRequest[] prescriptionRequestListField;

        [System.Xml.Serialization.XmlArrayItemAttribute("PrescriptionRequest", IsNullable = false)]
        public EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequestPrescriptionRequest[] PrescriptionRequestList
        {
            get
            {
                return this.prescriptionRequestListField;
            }
            set
            {
                this.prescriptionRequestListField = value;
            }
        }
    }
}
