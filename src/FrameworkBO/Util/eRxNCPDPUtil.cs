namespace FrameworkBO.Util
{
    public static class eRxNCPDPUtil
    {
        /// <summary>
        /// The NCPDP message text carried as Base64 in an inbound envelope.
        /// </summary>
        public static string FromBase64(string base64)
        {
            return Base64Tools.Base64Decode(base64);
        }
    }
}
