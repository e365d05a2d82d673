/*
 * Value of the TransactionDomain attribute. SCRIPT is the only member and is written by its name.
 */
namespace cyviRix.Prm.BusinessObject.NCPDP
{
    public enum TransactionDomain
    {
        SCRIPT
    }
}
