/*
 * The two qualifiers, kept as written, that can label an NCPDP address.
 */
namespace cyviRix.Prm.BusinessObject.NCPDP
{
    public enum AddressTypeQualifier
    {
        SPI,
        SOSO
    }
}
