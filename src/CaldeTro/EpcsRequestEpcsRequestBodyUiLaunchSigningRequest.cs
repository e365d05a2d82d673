using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyUiLaunchSigningRequest
    {

        private string sourceTransactionReferenceNumberField;

        private string prescriberNpiField;

        private EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCloseWindowOnExit closeWindowOnExitField;

        private bool closeWindowOnExitFieldSpecified;

        private EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionData[] patientPrescriptionDataListField;

        private EpcsRequestEpcsRequestBodyUiLaunchSigningRequestRoutePrescriptionViaEpcs routePrescriptionViaEpcsField;

        private EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCompressResponseWithGzip compressResponseWithGzipField;

        private bool compressResponseWithGzipFieldSpecified;

        public string SourceTransactionReferenceNumber
        {
            get
            {
                return this.sourceTransactionReferenceNumberField;
            }
            set
            {
                this.sourceTransactionReferenceNumberField = value;
            }
        }

        public string PrescriberNpi
        {
            get
            {
                return this.prescriberNpiField;
            }
            set
            {
                this.prescriberNpiField = value;
            }
        }

        public EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCloseWindowOnExit CloseWindowOnExit
        {
            get
            {
                return this.closeWindowOnExitField;
            }
            set
            {
                this.closeWindowOnExitField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CloseWindowOnExitSpecified
        {
            get
            {
                return this.closeWindowOnExitFieldSpecified;
            }
            set
            {
                this.closeWindowOnExitFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("PatientPrescriptionData", IsNullable = false)]
        public EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionData[] PatientPrescriptionDataList
        {
            get
            {
                return this.patientPrescriptionDataListField;
            }
            set
            {
                this.patientPrescriptionDataListField = value;
            }
        }

        public EpcsRequestEpcsRequestBodyUiLaunchSigningRequestRoutePrescriptionViaEpcs RoutePrescriptionViaEpcs
        {
            get
            {
                return this.routePrescriptionViaEpcsField;
            }
            set
            {
                this.routePrescriptionViaEpcsField = value;
            }
        }

        public EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCompressResponseWithGzip CompressResponseWithGzip
        {
            get
            {
                return this.compressResponseWithGzipField;
            }
            set
            {
                this.compressResponseWithGzipField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CompressResponseWithGzipSpecified
        {
            get
            {
                return this.compressResponseWithGzipFieldSpecified;
            }
            set
            {
                this.compressResponseWithGzipFieldSpecified = value;
            }
        }
    }
}
