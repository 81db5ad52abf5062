using System.Text.Json;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// Diskteki yerel lisans kayıtlarını okur: ortak şifreli ayna (<see cref="AbClientPaths.SharedLicenseMirrorPath"/>)
/// ve eski sürümlerin <see cref="AbClientPaths.AllLicenseStorageDirectories"/> altındaki <c>license.json</c> dosyaları.
/// Yalnızca anahtar/istemci kimliği bulmak içindir; lisansın geçerliliğini kanıtlamaz.
/// </summary>
public static class LocalLicenseFileReader
{
    internal const string LegacyLicenseFileName = "license.json";

    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Among the records with a key, one whose ClientId matches <paramref name="preferredClientId"/>
    /// wins, then the most recently validated. Null when no record is readable.
    /// </summary>
    public static async Task<LocalLicenseInfo?> TryLoadBestCandidateAsync(string? preferredClientId, CancellationToken ct = default)
    {
        var candidates = new List<LocalLicenseInfo>();
        var mirror = await LicenseMirrorStorage
            .TryReadLocalLicenseFromMirrorPathAsync(AbClientPaths.SharedLicenseMirrorPath(), JsonOptions, ct)
            .ConfigureAwait(false);
        if (mirror is not null)
            candidates.Add(mirror);

        foreach (var dir in AbClientPaths.AllLicenseStorageDirectories())
        {
            var path = Path.Combine(dir, LegacyLicenseFileName);
            try
            {
                if (!File.Exists(path))
                    continue;
                var info = JsonSerializer.Deserialize<LocalLicenseInfo>(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false), JsonOptions);
                if (info is not null && !string.IsNullOrWhiteSpace(info.LicenseKey))
                    candidates.Add(info);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Serilog.Log.Warning(ex, "Yerel lisans dosyası okunamadı: {Path}", path);
            }
        }

        var preferred = preferredClientId?.Trim();
        return candidates
            .OrderByDescending(c => !string.IsNullOrEmpty(preferred) && string.Equals(c.ClientId?.Trim(), preferred, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.LastValidationDate)
            .FirstOrDefault();
    }
}
