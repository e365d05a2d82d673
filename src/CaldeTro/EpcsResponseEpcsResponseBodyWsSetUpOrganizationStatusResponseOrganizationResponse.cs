using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponseOrganizationResponse
    {

        private _EpcsResponseOrganizationResponseStatus statusField;

        private EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponseOrganizationResponseError errorField;

        public _EpcsResponseOrganizationResponseStatus Status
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

        public EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponseOrganizationResponseError Error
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
