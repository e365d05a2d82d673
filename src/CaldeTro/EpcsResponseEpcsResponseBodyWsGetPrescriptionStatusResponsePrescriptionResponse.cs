using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponse
    {

        private string sourcePrescriptionIdField;

        private EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetail[] prescriptionStatusDetailListField;

        private EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponseError errorField;

        public string SourcePrescriptionId
        {
            get
            {
                return this.sourcePrescriptionIdField;
            }
            set
            {
                this.sourcePrescriptionIdField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("PrescriptionStatusDetail", IsNullable = false)]
        public EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetail[] PrescriptionStatusDetailList
        {
            get
            {
                return this.prescriptionStatusDetailListField;
            }
            set
            {
                this.prescriptionStatusDetailListField = value;
            }
        }

        public EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponseError Error
        {
            get
            {
                return this.errorField;
            }
            set
            {
                this.errorField = value;
            }
        }
    }
}
