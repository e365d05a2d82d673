/*
 * Holds the fields of an EPCS signature rights message, which NonEntityObject serializes as XML
 * into the owning message's column; a change is stored only after SetChanged(true) and a save of
 * that owner.
 */
using System;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects
{
    /// <summary>
    /// The data of an EPCS signature rights message: whose rights, through which directory entry,
    /// and where in the grant they stand.
    /// </summary>
    public class MessageEpcsSignatureRightsData : NonEntityObject
    {
        public enum EpcsPinType
        {
            GOLD
        }

        /// <summary>
        /// XmlSerializer writes enum members by name, so renaming one leaves saved messages
        /// unreadable; INVITED, as value 0, is the state of a new object.
        /// </summary>
        public enum EpcsSignatureRightsLifeCycleStates
        {
            INVITED,
            ACTIVE_GOLD
        }

        public enum EpcsSignatureRightsActions
        {
            GRANT_RIGHTS
        }

        public EpcsPinType TargetEpcsPinType { get; set; }

        public EpcsSignatureRightsLifeCycleStates CurrentState { get; set; }

        public EpcsSignatureRightsActions Action { get; set; }

        public Guid ProviderUid { get; set; }

        public Guid ProviderDirectoryUid { get; set; }

        public string ProviderDirectoryProviderName { get; set; }

        public Guid ClinicalAdministratorPersonUid { get; set; }

        public Guid EpcsSignaturePersonUid { get; set; }

        public bool IsFirstProviderEpcs { get; set; }

        public string NPI { get; set; }

        public string Email { get; set; }

        public string AuthenticationUserName { get; set; }
    }
}
