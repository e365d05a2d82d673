using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsRequestEpcsRequestHeader
    {

        private string vendorLabelField;

        private string vendorNodeLabelField;

        private EpcsResponseEpcsRequestEpcsRequestHeaderAppVersion appVersionField;

        private string sourceOrganizationIdField;

        private string dateField;

        private string epcsApiVersionField;

        public string VendorLabel
        {
            get
            {
                return this.vendorLabelField;
            }
            set
            {
                this.vendorLabelField = value;
            }
        }

        public string VendorNodeLabel
        {
            get
            {
                return this.vendorNodeLabelField;
            }
            set
            {
                this.vendorNodeLabelField = value;
            }
        }

        public EpcsResponseEpcsRequestEpcsRequestHeaderAppVersion AppVersion
        {
            get
            {
                return this.appVersionField;
            }
            set
            {
                this.appVersionField = value;
            }
        }

        public string SourceOrganizationId
        {
            get
            {
                return this.sourceOrganizationIdField;
            }
            set
            {
                this.sourceOrganizationIdField = value;
            }
        }

        public string Date
        {
            get
            {
                return this.dateField;
            }
            set
            {
                this.dateField = value;
            }
        }

        public string EpcsApiVersion
        {
            get
            {
                return this.epcsApiVersionField;
            }
            set
            {
                this.epcsApiVersionField = value;
            }
        }
    }
}
