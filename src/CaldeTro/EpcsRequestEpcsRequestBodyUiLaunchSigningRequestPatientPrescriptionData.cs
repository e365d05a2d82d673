using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionData
    {

        private EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPatient patientField;

        private EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPrescription[] prescriptionListField;

        public EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPatient Patient
        {
            get
            {
                return this.patientField;
            }
            set
            {
                this.patientField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("Prescription", IsNullable = false)]
        public EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPrescription[] PrescriptionList
        {
            get
            {
                return this.prescriptionListField;
            }
            set
            {
                this.prescriptionListField = value;
            }
        }
    }
}
