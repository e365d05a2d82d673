using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequest
    {

        private string npiField;

        private string firstnameField;

        private string lastnameField;

        private string middlenameField;

        private string suffixField;

        private string prefixField;

        private EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestGender genderField;

        private string dateofbirthField;

        private EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestDea[] deaListField;

        private string primaryAddressline1Field;

        private string primaryAddressline2Field;

        private string primaryCityField;

        private string primaryStateField;

        private string primaryZipcodeField;

        private string socialSecurityNumberField;

        private string emailField;

        private string tokenMailingAddressline1Field;

        private string tokenMailingAddressline2Field;

        private string tokenMailingCityField;

        private string tokenMailingStateField;

        private string tokenMailingZipcodeField;

        private EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestSendingHardToken sendingHardTokenField;

        private bool sendingHardTokenFieldSpecified;

        private EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestInPersonIDP inPersonIDPField;

        private bool inPersonIDPFieldSpecified;

        public string Npi
        {
            get
            {
                return this.npiField;
            }
            set
            {
                this.npiField = value;
            }
        }

        public string Firstname
        {
            get
            {
                return this.firstnameField;
            }
            set
            {
                this.firstnameField = value;
            }
        }

        public string Lastname
        {
            get
            {
                return this.lastnameField;
            }
            set
            {
                this.lastnameField = value;
            }
        }

        public string Middlename
        {
            get
            {
                return this.middlenameField;
            }
            set
            {
                this.middlenameField = value;
            }
        }

        public string Suffix
        {
            get
            {
                return this.suffixField;
            }
            set
            {
                this.suffixField = value;
            }
        }

        public string Prefix
        {
            get
            {
                return this.prefixField;
            }
            set
            {
                this.prefixField = value;
            }
        }

        public EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestGender Gender
        {
            get
            {
                return this.genderField;
            }
            set
            {
                this.genderField = value;
            }
        }

        public string Dateofbirth
        {
            get
            {
                return this.dateofbirthField;
            }
            set
            {
                this.dateofbirthField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("Dea", IsNullable = false)]
        public EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestDea[] DeaList
        {
            get
            {
                return this.deaListField;
            }
            set
            {
                this.deaListField = value;
            }
        }

        public string PrimaryAddressline1
        {
            get
            {
                return this.primaryAddressline1Field;
            }
            set
            {
                this.primaryAddressline1Field = value;
            }
        }

        public string PrimaryAddressline2
        {
            get
            {
                return this.primaryAddressline2Field;
            }
            set
            {
                this.primaryAddressline2Field = value;
            }
        }

        public string PrimaryCity
        {
            get
            {
                return this.primaryCityField;
            }
            set
            {
                this.primaryCityField = value;
            }
        }

        public string PrimaryState
        {
            get
            {
                return this.primaryStateField;
            }
            set
            {
                this.primaryStateField = value;
            }
        }

        public string PrimaryZipcode
        {
            get
            {
                return this.primaryZipcodeField;
            }
            set
            {
                this.primaryZipcodeField = value;
            }
        }

        public string SocialSecurityNumber
        {
            get
            {
                return this.socialSecurityNumberField;
            }
            set
            {
                this.socialSecurityNumberField = value;
            }
        }

        public string Email
        {
            get
            {
                return this.emailField;
            }
            set
            {
                this.emailField = value;
            }
        }

        public string TokenMailingAddressline1
        {
            get
            {
                return this.tokenMailingAddressline1Field;
            }
            set
            {
                this.tokenMailingAddressline1Field = value;
            }
        }

        public string TokenMailingAddressline2
        {
            get
            {
                return this.tokenMailingAddressline2Field;
            }
            set
            {
                this.tokenMailingAddressline2Field = value;
            }
        }

        public string TokenMailingCity
        {
            get
            {
                return this.tokenMailingCityField;
            }
            set
            {
                this.tokenMailingCityField = value;
            }
        }

        public string TokenMailingState
        {
            get
            {
                return this.tokenMailingStateField;
            }
            set
            {
                this.tokenMailingStateField = value;
            }
        }

        public string TokenMailingZipcode
        {
            get
            {
                return this.tokenMailingZipcodeField;
            }
            set
            {
                this.tokenMailingZipcodeField = value;
            }
        }

        public EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestSendingHardToken SendingHardToken
        {
            get
            {
                return this.sendingHardTokenField;
            }
            set
            {
                this.sendingHardTokenField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SendingHardTokenSpecified
        {
            get
            {
                return this.sendingHardTokenFieldSpecified;
            }
            set
            {
                this.sendingHardTokenFieldSpecified = value;
            }
        }

        public EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestInPersonIDP InPersonIDP
        {
            get
            {
                return this.inPersonIDPField;
            }
            set
            {
                this.inPersonIDPField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool InPersonIDPSpecified
        {
            get
            {
                return this.inPersonIDPFieldSpecified;
            }
            set
            {
                this.inPersonIDPFieldSpecified = value;
            }
        }
    }
}
