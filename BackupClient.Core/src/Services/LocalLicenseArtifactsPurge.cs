using BackupClient.Core.Installation;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// Bu bilgisayardaki yerel lisans kayıtlarını (lisans klasörleri, servis yansısı, lisans profili,
/// kurulum lisans özeti ve bekleyen kurulum anahtarı) siler.
/// </summary>
public static class LocalLicenseArtifactsPurge
{
    /// <summary>
    /// Each artifact is removed on its own; a failure is reported through <paramref name="append"/>
    /// and the rest are still removed.
    /// </summary>
    public static void PurgeAllBestEffort(Action<string>? append = null)
    {
        // The service mirror lives inside the ProgramData License folder, so it goes with it.
        foreach (var dir in AbClientPaths.AllLicenseStorageDirectories())
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch (Exception ex)
            {
                append?.Invoke($"Uyarı: lisans klasörü silinemedi ({dir}): {ex.Message}");
            }
        }

        foreach (var file in new[]
                 {
                     AbClientPaths.SharedLicenseMirrorPath(),
                     JalriDexEnvironment.ClientLicenseProfileJsonPath(),
                     JalriDexEnvironment.InstallerLicenseJsonPath(),
                 })
        {
            try
            {
                if (File.Exists(file))
                    File.Delete(file);
            }
            catch (Exception ex)
            {
                append?.Invoke($"Uyarı: lisans dosyası silinemedi ({file}): {ex.Message}");
            }
        }

        InstallerPendingLicenseReader.TryClearPendingLicenseKey();
    }
}
