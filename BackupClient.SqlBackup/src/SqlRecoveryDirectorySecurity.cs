/*
 * Prepares and checks a recovery directory so that broad user groups can neither change it nor
 * read the files in it. A missing directory is created with a protected ACL that grants full
 * control only to SYSTEM, Administrators and the current user. Existing or new, the directory is
 * then rejected if it is a reparse point, contains any subdirectory or link, or carries allow
 * rules for broad principals that grant mutation rights or read access reaching files. Any
 * violation throws UnauthorizedAccessException.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BackupClient.SqlBackup;

internal static class SqlRecoveryDirectorySecurity
{
    /// <summary>
    /// Principals treated as broad, compared as SID strings: Everyone, Authenticated Users, Builtin
    /// Users, Interactive, and one literal SID.
    /// </summary>
    private static readonly HashSet<string> BroadPrincipals = new(StringComparer.Ordinal)
    {
        new SecurityIdentifier(WellKnownSidType.WorldSid, null).Value,
        new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Value,
        new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value,
        "S-1-5-32-546",
        new SecurityIdentifier(WellKnownSidType.InteractiveSid, null).Value
    };

    /// <summary>
    /// Any of these rights on a broad principal counts as a violation; ChangePermissions and
    /// TakeOwnership are included because either lets the ACL itself be rewritten.
    /// </summary>
    private const FileSystemRights MutationRights = FileSystemRights.CreateFiles | FileSystemRights.AppendData |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
        FileSystemRights.TakeOwnership;

    internal static void Ensure(string path)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(path));
        if (!directory.Exists)
        {
            directory.Create();
            var newAcl = new DirectorySecurity();
            // Protecting the ACL without preserving inheritance drops inherited entries, so grants
            // on the parent do not reach this directory.
            newAcl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            // Distinct removes the duplicate entry when the current user is already SYSTEM.
            foreach (var sid in new[]
                     {
                         new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                         new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                         WindowsIdentity.GetCurrent().User!
                     }.Distinct())
            {
                newAcl.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            directory.SetAccessControl(newAcl);
        }

        // Checked for newly created directories as well as existing ones.
        if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw Unsafe(directory.FullName, "bağlantı/junction klasörü");
        }

        Validate(directory.GetAccessControl(AccessControlSections.Access), directory.FullName, false);
        foreach (var item in directory.EnumerateFileSystemInfos())
        {
            // Any subdirectory or link fails the whole check; only plain files are allowed.
            if ((item.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw Unsafe(item.FullName, "beklenmeyen alt klasör veya bağlantı");
            }
            var file = (FileInfo)item;
            // A file deleted between enumeration and the ACL read is skipped rather than failing
            // the check.
            try { Validate(file.GetAccessControl(AccessControlSections.Access), file.FullName, true); }
            catch (FileNotFoundException) { }
        }
    }

    private static void Validate(FileSystemSecurity security, string path, bool isFile)
    {
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Both explicit and inherited rules are read. Deny rules and non-broad principals are
            // ignored.
            if (rule.AccessControlType != AccessControlType.Allow ||
                !BroadPrincipals.Contains(rule.IdentityReference.Value))
            {
                continue;
            }

            if ((rule.FileSystemRights & MutationRights) != 0)
            {
                throw Unsafe(path, "geniş kullanıcı grubuna yazma/silme yetkisi");
            }

            // ListDirectory shares its bit with ReadData. On a file it means reading the data; on
            // the directory it only matters when the rule is inherited by files.
            if ((isFile || (rule.InheritanceFlags & InheritanceFlags.ObjectInherit) != 0) &&
                (rule.FileSystemRights & FileSystemRights.ListDirectory) != 0)
            {
                throw Unsafe(path, "geniş kullanıcı grubuna kurtarma dosyası okuma yetkisi");
            }
        }
    }

    private static UnauthorizedAccessException Unsafe(string path, string detail) =>
        new($"SQL kurtarma alanının izinleri güvenli değil ({detail}): {path}. Yerel yöneticiyle yalnız SYSTEM, yöneticiler ve gerekli hizmet hesabının erişimini bırakın. Günlük silinmedi ve SQL işlemi başlatılmadı.");
}
