using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Hands a PIN to the CryptoAPI provider behind a certificate's private key, so later signing
    /// with that certificate does not raise a PIN dialog.
    /// </summary>
    public static class SafeNativeMethods
    {
        //https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-cryptsetprovparam
        private enum CryptParameter
        {
            None = 0,
            /// <summary>
            /// PP_KEYEXCHANGE_PIN: sets the PIN on the provider context.
            /// </summary>
            KeyExchangePin = 32
        }

        // https://docs.microsoft.com/en-us/windows/win32/seccrypto/crypt-verifycontext-flag-values?redirectedfrom=MSDN
        private enum CryptContextFlags
        {
            None = 0,
            /// <summary>
            /// CRYPT_SILENT: acquiring the context fails instead of showing any UI.
            /// </summary>
            Silent = 64
        }

        // https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-certsetcertificatecontextproperty?redirectedfrom=MSDN
        // https://docs.microsoft.com/en-us/windows/win32/seccrypto/certificate-properties
        private enum CertificateProperty
        {
            None = 0,
            /// <summary>
            /// The data pointed to by pvData is a pointer to a HCRYPTPROV variable that contains a handle to a
            /// cryptographic provider. This handle is acquired through a call to the CryptAcquireContext function. For more information,
            /// see Example C Program: Using a Private Key for Encryption. When this value is passed to a certificate,
            /// the private key associated with the certificate is associated with the cryptographic provider and 
            /// the private key can be used by that provider.
            /// https://docs.microsoft.com/en-us/windows/win32/seccrypto/certificate-properties
            /// </summary>
            CryptoProviderHandle = 1
        }

        //https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-cryptacquirecontexta
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool CryptAcquireContext(ref IntPtr hProv, string containerName, string providerName, int providerType, CryptContextFlags flags);

        // https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-cryptsetprovparam?redirectedfrom=MSDN
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern Boolean CryptSetProvParam(IntPtr hProv, CryptParameter dwParam,
             [In] byte[] pbData, uint dwFlags);

        //https://docs.microsoft.com/en-us/windows/win32/api/wincrypt/nf-wincrypt-certsetcertificatecontextproperty
        [DllImport(@"CRYPT32.DLL", SetLastError = true)]
        static extern bool CertSetCertificateContextProperty(
            IntPtr pCertContext,//Pointer to the existing certificate context into which the property is set.
            CertificateProperty propertyId,//Identifier of the property to set. This can be any one of the defined certificate properties.
            uint dwFlags,//Reserved for future use and must be set to zero.
            IntPtr pvData // Pointer to a CRYPT_DATA_BLOB containing the data to be set.
        );

        /// <summary>
        /// A null certificate throws ArgumentNullException. A null pin throws from
        /// Encoding.GetBytes. A certificate without an RSA private key gets null from
        /// GetRSAPrivateKey, matches neither branch and ends in EPCSNetTFALoginException.
        /// </summary>
        public static void SetPinForPrivateKey(X509Certificate2 certificate, string pin)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            IntPtr providerHandle = IntPtr.Zero;

            byte[] pinBuffer = Encoding.ASCII.GetBytes(pin);

            if (certificate.GetRSAPrivateKey() is RSACryptoServiceProvider)
            {
                var key = certificate.GetRSAPrivateKey() as RSACryptoServiceProvider;

                // Opens the same container and provider the key already uses, so the PIN lands on
                // the context that holds this key.
                Execute(() => CryptAcquireContext(ref providerHandle, key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.ProviderName, key.CspKeyContainerInfo.ProviderType, CryptContextFlags.Silent));

                Execute(() => CryptSetProvParam(providerHandle, CryptParameter.KeyExchangePin, pinBuffer, 0));

                // Binds the PIN-primed provider handle to the certificate context, so later
                // private-key use through this certificate goes through that handle. On this path
                // every failing step throws Win32Exception.
                Execute(() => CertSetCertificateContextProperty(
                    certificate.Handle,
                    CertificateProperty.CryptoProviderHandle,
                    0,
                    providerHandle));

            }
            else if (certificate.GetRSAPrivateKey() is RSACng)
            {
                // On the RSACng path any failure is caught and dropped, and the method returns
                // normally.
                try
                {
                    var key = certificate.GetRSAPrivateKey() as RSACng;

                    Execute(() => CryptAcquireContext(ref providerHandle, null, key.Key.Provider.Provider, 0, CryptContextFlags.Silent));

                    Execute(() => CryptSetProvParam(providerHandle, CryptParameter.KeyExchangePin, pinBuffer, 0));

                    Execute(() => CertSetCertificateContextProperty(
                        certificate.Handle,
                        CertificateProperty.CryptoProviderHandle,
                        0,
                        providerHandle));
                }
                catch (Exception)
                {
                }
            }
            else
            {
                throw new EPCSNetTFALoginException("Incorrect provider type");
            }
        }

        /// <summary>
        /// The imports set SetLastError = true, so GetLastWin32Error reads the code from the
        /// failing call itself.
        /// </summary>
        private static void Execute(Func<bool> action)
        {
            if (!action())
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
