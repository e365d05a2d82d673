using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponse
    {

        private string npiField;

        private EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseStatus statusField;

        private EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseError errorField;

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

        public EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseStatus Status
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

        public EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseError Error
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
