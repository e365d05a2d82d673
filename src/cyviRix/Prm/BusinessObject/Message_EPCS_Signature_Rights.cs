using System;
using Neo.Core;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A message about the EPCS signature rights of a provider.
    /// </summary>
    public class Message_EPCS_Signature_Rights : Message
    {
        public MessageEpcsSignatureRightsData MessageDataXML
        {
            get { return DataObject<MessageEpcsSignatureRightsData>(); }
        }

        protected override void OnCreated()
        {
            Create<MessageEpcsSignatureRightsData>(SystemGuid.EPCSSignatureRightsMessageType);
        }
    }
}
