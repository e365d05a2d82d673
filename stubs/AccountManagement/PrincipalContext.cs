// Stand-in for System.DirectoryServices.AccountManagement (the Windows domain sign-in): the domains and their
// users are the lines "DOMAIN\user password" of the file named by the appSettings value DomainUsersFile.
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1
    }

    public class PrincipalContext : IDisposable
    {
        private readonly string[][] users;

        /// <summary>Binds to a domain; a domain with no users in the file cannot be reached.</summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            string file = ConfigurationManager.AppSettings["DomainUsersFile"];
            users = (file == null || !File.Exists(file) ? new string[0] : File.ReadAllLines(file))
                .Select(line => line.Trim().Split(new[] { ' ' }, 2))
                .Where(parts => parts.Length == 2 && parts[0].StartsWith((name ?? string.Empty) + "\\", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (string.IsNullOrEmpty(name) || users.Length == 0)
            {
                throw new PrincipalServerDownException("The server could not be contacted: " + name);
            }
        }

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            return users.Any(u => u[0].Substring(u[0].IndexOf('\\') + 1).Equals(userName, StringComparison.OrdinalIgnoreCase) && u[1] == password);
        }

        public void Dispose()
        {
        }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }
}
