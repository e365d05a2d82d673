using System.Xml.Serialization;

namespace CaldeTro
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:jalrabex.com:epcsapi:v1_0")]
    public class EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequest
    {

        private EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequestCloseWindowOnExit closeWindowOnExitField;

        private bool closeWindowOnExitFieldSpecified;

        public EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequestCloseWindowOnExit CloseWindowOnExit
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
    }
}
