using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType
    {

        private string ncpdpIdField;

        private string drugNameField;

        private string ndcIdField;

        private string prescriberStateCodeField;

        private EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus statusField;

        private string scheduleField;

        private int pharmacyNoteMinLengthField;

        private bool pharmacyNoteMinLengthFieldSpecified;

        private string pharmacyNotePrefixField;

        private string pharmacyNoteDescriptionField;

        private EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeError[] errorListField;

        public string NcpdpId
        {
            get
            {
                return this.ncpdpIdField;
            }
            set
            {
                this.ncpdpIdField = value;
            }
        }

        public string DrugName
        {
            get
            {
                return this.drugNameField;
            }
            set
            {
                this.drugNameField = value;
            }
        }

        public string NdcId
        {
            get
            {
                return this.ndcIdField;
            }
            set
            {
                this.ndcIdField = value;
            }
        }

        public string PrescriberStateCode
        {
            get
            {
                return this.prescriberStateCodeField;
            }
            set
            {
                this.prescriberStateCodeField = value;
            }
        }

        public EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        public string Schedule
        {
            get
            {
                return this.scheduleField;
            }
            set
            {
                this.scheduleField = value;
            }
        }

        public int PharmacyNoteMinLength
        {
            get
            {
                return this.pharmacyNoteMinLengthField;
            }
            set
            {
                this.pharmacyNoteMinLengthField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool PharmacyNoteMinLengthSpecified
        {
            get
            {
                return this.pharmacyNoteMinLengthFieldSpecified;
            }
            set
            {
                this.pharmacyNoteMinLengthFieldSpecified = value;
            }
        }

        public string PharmacyNotePrefix
        {
            get
            {
                return this.pharmacyNotePrefixField;
            }
            set
            {
                this.pharmacyNotePrefixField = value;
            }
        }

        public string PharmacyNoteDescription
        {
            get
            {
                return this.pharmacyNoteDescriptionField;
            }
            set
            {
                this.pharmacyNoteDescriptionField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("Error", IsNullable = false)]
        public EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeError[] ErrorList
        {
            get
            {
                return this.errorListField;
            }
            set
            {
                this.errorListField = value;
            }
        }
    }
}
