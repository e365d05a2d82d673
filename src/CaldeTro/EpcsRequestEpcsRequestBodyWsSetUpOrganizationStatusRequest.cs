using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyWsSetUpOrganizationStatusRequest
    {

        private string vendorLabelField;

        private string vendorNodeLabelField;

        private string organizationNameField;

        private string organizationLabelField;

        private string addressline1Field;

        private string addressline2Field;

        private string cityField;

        private string stateField;

        private string zipcodeField;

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

        public string OrganizationName
        {
            get
            {
                return this.organizationNameField;
            }
            set
            {
                this.organizationNameField = value;
            }
        }

        public string OrganizationLabel
        {
            get
            {
                return this.organizationLabelField;
            }
            set
            {
                this.organizationLabelField = value;
            }
        }

        public string Addressline1
        {
            get
            {
                return this.addressline1Field;
            }
            set
            {
                this.addressline1Field = value;
            }
        }

        public string Addressline2
        {
            get
            {
                return this.addressline2Field;
            }
            set
            {
                this.addressline2Field = value;
            }
        }

        public string City
        {
            get
            {
                return this.cityField;
            }
            set
            {
                this.cityField = value;
            }
        }

        public string State
        {
            get
            {
                return this.stateField;
            }
            set
            {
                this.stateField = value;
            }
        }

        public string Zipcode
        {
            get
            {
                return this.zipcodeField;
            }
            set
            {
                this.zipcodeField = value;
            }
        }
    }
}
