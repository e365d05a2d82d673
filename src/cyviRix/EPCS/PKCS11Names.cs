namespace cyviRix.EPCS
{
    /// <summary>
    /// PKCS#11 attribute types (CKA_) used to find and read certificates on a token.
    /// </summary>
    public static class ObjectAttr
    {
        public const int Class = 0;
        public const int Token = 1;
        public const int Value = 0x11;
        public const int CertificateType = 0x80;
    }

    /// <summary>
    /// PKCS#11 object classes (CKO_).
    /// </summary>
    public static class ObjectClass
    {
        public const int Cert = 1;
    }

    /// <summary>
    /// PKCS#11 certificate types (CKC_).
    /// </summary>
    public static class CertificateType
    {
        public const int X_509_Public_Key = 0;
    }

    /// <summary>
    /// PKCS#11 user types (CKU_).
    /// </summary>
    public static class UserType
    {
        public const int CKU_USER = 1;
    }

    /// <summary>
    /// PKCS#11 session flags (CKF_): a read-only session is a serial session without CKF_RW_SESSION.
    /// </summary>
    public static class SessionReadWriteBehavior
    {
        public const int ReadOnly = 4;
    }
}
