// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have: the domain
// context, logon checks and user look-ups that this program calls, answered by the LDIF directory
// of the domain-controller stand-in.
using System.DirectoryServices;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Domain = 1 }

    public enum IdentityType { SamAccountName = 0, UserPrincipalName = 2 }

    /// <summary>Thrown when no domain controller answers for the named domain.</summary>
    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly LdifDirectory Directory;

        /// <summary>A null name is the directory's own domain; any other name must be its DNS or NetBIOS name.</summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            Directory = LdifDirectory.Load();
            if (name != null && !Directory.IsDomain(name)) throw new PrincipalServerDownException("The server could not be contacted.");
        }

        public bool ValidateCredentials(string userName, string password) { return Directory.Logon(userName, password); }

        public void Dispose() { }
    }

    public class UserPrincipal : IDisposable
    {
        readonly string _dn;
        UserPrincipal(string dn) { _dn = dn; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (identityType == IdentityType.SamAccountName && identityValue.Contains("@")) return null;
            if (identityType == IdentityType.UserPrincipalName && !identityValue.Contains("@")) return null;
            LdifEntry user = context.Directory.FindUser(identityValue);
            return user == null ? null : new UserPrincipal(user.Dn);
        }

        /// <summary>The user's DirectoryEntry.</summary>
        public object GetUnderlyingObject() { return new DirectoryEntry("LDAP://" + _dn); }

        public void Dispose() { }
    }
}
