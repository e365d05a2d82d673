using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPrescription
    {

        private string sourcePrescriptionIdField;

        private string sSMessageField;

        private string aprimaeRxAuditField;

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

        public string SSMessage
        {
            get
            {
                return this.sSMessageField;
            }
            set
            {
                this.sSMessageField = value;
            }
        }

        public string AprimaeRxAudit
        {
            get
            {
                return this.aprimaeRxAuditField;
            }
            set
            {
                this.aprimaeRxAuditField = value;
            }
        }
    }
}
