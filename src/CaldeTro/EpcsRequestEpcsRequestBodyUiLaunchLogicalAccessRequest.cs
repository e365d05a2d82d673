using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequest
    {

        private string sourceTransactionReferenceNumberField;

        private string validatingPrescriberNpiField;

        private string approvedByStaffNameField;

        private string approvedByStaffIdField;

        private EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequestCloseWindowOnExit closeWindowOnExitField;

        private bool closeWindowOnExitFieldSpecified;

        private string[] npiListField;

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

        public string ValidatingPrescriberNpi
        {
            get
            {
                return this.validatingPrescriberNpiField;
            }
            set
            {
                this.validatingPrescriberNpiField = value;
            }
        }

        public string ApprovedByStaffName
        {
            get
            {
                return this.approvedByStaffNameField;
            }
            set
            {
                this.approvedByStaffNameField = value;
            }
        }

        public string ApprovedByStaffId
        {
            get
            {
                return this.approvedByStaffIdField;
            }
            set
            {
                this.approvedByStaffIdField = value;
            }
        }

        public EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequestCloseWindowOnExit CloseWindowOnExit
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

        [System.Xml.Serialization.XmlArrayItemAttribute("npi", IsNullable = false)]
        public string[] NpiList
        {
            get
            {
                return this.npiListField;
            }
            set
            {
                this.npiListField = value;
            }
        }
    }
}
