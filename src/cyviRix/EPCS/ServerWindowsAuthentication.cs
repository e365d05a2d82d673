using System;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices.AccountManagement;
using cyviRix.Prm.DataAccess;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Util;

namespace cyviRix.EPCS
{
    // Supporting all server side Windows authentication processes.
    // The client must address the server for these processes.  This class does not define a public domain API.
    // This class is not considered portable, as Windows 7 may not support the Negotiate version of ValidateCredentials.  Then call the overload with no ContextOptions.
    public class ServerWindowsAuthentication
    {
        // Given server context and credentials for logged in user,
        // Returns Tuple of isAuthenticated, FailModeString, ExceptionMessage
        public static Tuple<bool, string, string> AuthenticateUser(IDBContext dbContext, string loggedOnUserDomain, string signerUserName, string password, string thumbPrint)
        {
            // Any exception, including an unreachable domain, becomes a false result carrying the
            // exception type name and message instead of propagating.
            try
            {
                PrmTracing t = new PrmTracing("EPCS_Validator");
                // Binds to the caller's domain; an empty or unknown domain makes this constructor
                // throw, which the catch reports as a failure.
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, loggedOnUserDomain))
                {
                    t.TraceInformation("Validating user " + ContextType.Domain.ToString() + "/" + loggedOnUserDomain);
                    // A wrong username or password gives false with empty fail-mode and message
                    // strings, which lets callers tell a rejected credential apart from an
                    // exception.
                    if (!pc.ValidateCredentials(signerUserName, password, ContextOptions.Negotiate))  // For Win7 server, this version isn't working.
                    {
                        t.TraceInformation(" failed for username/password");
                        return new Tuple<bool, string, string>(false, string.Empty, string.Empty);
                    }
                    t.TraceInformation(" passed");
                    return new Tuple<bool, string, string>(true, string.Empty, string.Empty);
                }
            }
            catch (Exception x)
            {
                return new Tuple<bool, string, string>(false, x.GetType().Name, x.Message);
            }
        }

        /// <summary>
        /// dbContext is not used; verification goes straight to EPCSNet with a null context.
        /// </summary>
        public static bool VerifyPublicKey(IDBContext dbContext, X509Certificate2 cert, bool verifyDateTime)
        {
            return EPCSNet.VerifyPublicKey(cert, null, verifyDateTime); // The sub client is not PRM, but has a ParentContext of PRM web client
        }
    }
}
