/*
 * Derives a fixed-length name in the Global namespace from a server name or folder-sync job id, so
 * that every process scheduling the same target arrives at the same mutex name.
 */
using System.Security.Cryptography;
using System.Text;

namespace BackupClient.Core.Scheduling;

/// <summary>
/// Zamanlayıcı ile elle / GUI çakışmasını önlemek için ortak (Global) adlandırılmış mutex adları.
/// </summary>
public static class SchedulerGlobalMutexNames
{
    public static string ServerBackup(string serverName)
    {
        var s = string.IsNullOrWhiteSpace(serverName) ? "default" : serverName.Trim();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        // Keeps 12 of the 32 SHA-256 bytes, which gives 24 uppercase hex characters; empty or
        // whitespace-only input hashes the literal "default".
        var hex = Convert.ToHexString(bytes.AsSpan(0, 12));
        return $"Global\\JalriDex-ServerBackup-{hex}";
    }

    public static string FolderSync(string jobId)
    {
        var s = string.IsNullOrWhiteSpace(jobId) ? "default" : jobId.Trim();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        var hex = Convert.ToHexString(bytes.AsSpan(0, 12));
        return $"Global\\JalriDex-FolderSync-{hex}";
    }
}
