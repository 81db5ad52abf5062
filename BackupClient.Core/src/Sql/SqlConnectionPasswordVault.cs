using System.Security.Cryptography;
using System.Text;

namespace BackupClient.Core.Sql;

/// <summary>
/// Reads the SQL login password a profile keeps protected with DPAPI (machine scope, Base64), so
/// the service and the Control Center on the same machine can both use it.
/// </summary>
public static class SqlConnectionPasswordVault
{
    /// <summary>Returns null for a blank value or one that cannot be decrypted on this machine.</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrWhiteSpace(protectedBase64))
            return null;

        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64.Trim()), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Protects a password the way <see cref="Unprotect"/> reads it (DPAPI, machine scope, Base64).</summary>
    public static string Protect(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
}
