using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType
    {

        private string ncpdpIdField;

        private string drugNameField;

        private string ndcIdField;

        private string prescriberStateCodeField;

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
    }
}
