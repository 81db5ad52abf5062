/*
 * Reads and writes an encrypted JSON license record at a given path. A read decrypts the file,
 * checks that it parses as JSON, deserializes it and requires a license key and a client id. If
 * any step fails, the file is moved aside under a timestamped corrupt name and the read returns
 * null, with only the first such warning per process logged. A write serializes, encrypts and
 * places the file through a temporary file, so the target is swapped in one step instead of being
 * written in place.
 */
using System.Text.Json;
using Shared.Contracts.Models;
using BackupClient.Core.Security;
using Serilog;

namespace BackupClient.Core.Services;

/// <summary>
/// Control Center ile Windows Service aynı şifreli mirror dosyasını paylaşır.
/// Bozuk JSON: uyarı tek sefer; dosya .corrupt-UTC ile arşivlenir.
/// </summary>
internal static class LicenseMirrorStorage
{
    /// <summary>
    /// Stays 0 until the first corrupt read is reported, then 1 for the life of the process. It is
    /// changed only through Interlocked, so concurrent readers log a single warning.
    /// </summary>
    private static int _corruptMirrorWarningLogged;

    /// <summary>Senkron okuma; asenkron karşılığı <see cref="TryReadLocalLicenseFromMirrorPathAsync"/>.</summary>
    public static LocalLicenseInfo? TryReadLocalLicenseFromMirrorPath(string mirrorPath, JsonSerializerOptions jsonOptions)
    {
        if (string.IsNullOrWhiteSpace(mirrorPath) || !File.Exists(mirrorPath))
            return null;

        string json;
        try
        {
            var raw = File.ReadAllText(mirrorPath);
            json = LicensePayloadEncryption.DecryptServiceMirrorBlob(raw);
        }
        catch (Exception ex)
        {
            WarnAndQuarantineOnce(mirrorPath, "decrypt_failed", ex);
            return null;
        }

        try
        {
            // Parsing before deserializing lets malformed JSON be reported as json_invalid rather
            // than deserialize_failed.
            using var _ = JsonDocument.Parse(json);
        }
        catch (Exception ex)
        {
            WarnAndQuarantineOnce(mirrorPath, "json_invalid", ex);
            return null;
        }

        LocalLicenseInfo? info;
        try
        {
            info = JsonSerializer.Deserialize<LocalLicenseInfo>(json, jsonOptions);
        }
        catch (Exception ex)
        {
            WarnAndQuarantineOnce(mirrorPath, "deserialize_failed", ex);
            return null;
        }

        // JSON that parses but lacks a license key or client id is still treated as corrupt and
        // quarantined.
        if (info is null || string.IsNullOrWhiteSpace(info.LicenseKey) || string.IsNullOrWhiteSpace(info.ClientId))
        {
            WarnAndQuarantineOnce(mirrorPath, "invalid_license_fields", null);
            return null;
        }

        return info;
    }

    /// <summary>
    /// Follows the same steps and outcomes as the synchronous reader. Any exception from the file
    /// read, cancellation included, takes the decrypt_failed path.
    /// </summary>
    public static async Task<LocalLicenseInfo?> TryReadLocalLicenseFromMirrorPathAsync(
        string mirrorPath,
        JsonSerializerOptions jsonOptions,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mirrorPath) || !File.Exists(mirrorPath))
            return null;

        string json;
        try
        {
            var raw = await File.ReadAllTextAsync(mirrorPath, ct).ConfigureAwait(false);
            json = LicensePayloadEncryption.DecryptServiceMirrorBlob(raw);
        }
        catch (Exception ex)
        {
            WarnAndQuarantineOnce(mirrorPath, "decrypt_failed", ex);
            return null;
        }

        try
        {
            using var _ = JsonDocument.Parse(json);
        }
        catch (Exception ex)
        {
            WarnAndQuarantineOnce(mirrorPath, "json_invalid", ex);
            return null;
        }

        LocalLicenseInfo? info;
        try
        {
            info = JsonSerializer.Deserialize<LocalLicenseInfo>(json, jsonOptions);
        }
        catch (Exception ex)
        {
            WarnAndQuarantineOnce(mirrorPath, "deserialize_failed", ex);
            return null;
        }

        if (info is null || string.IsNullOrWhiteSpace(info.LicenseKey) || string.IsNullOrWhiteSpace(info.ClientId))
        {
            WarnAndQuarantineOnce(mirrorPath, "invalid_license_fields", null);
            return null;
        }

        return info;
    }

    /// <summary>Önce şifreli blob; atomik yazım (tmp + replace/move).</summary>
    public static void WriteEncryptedServiceMirrorAtomic(
        string mirrorPath,
        LocalLicenseInfo localLicense,
        bool writeIndented = true)
    {
        var plain = JsonSerializer.Serialize(localLicense, new JsonSerializerOptions { WriteIndented = writeIndented });
        // Checks that the serialized text parses as JSON before encrypting, so a write cannot
        // store text that the reader's JSON check would reject.
        using (var _ = JsonDocument.Parse(plain))
        {
        }

        var encrypted = LicensePayloadEncryption.EncryptForServiceMirror(plain);
        var dir = Path.GetDirectoryName(mirrorPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The temp file sits next to the target so the replace or move stays within one directory.
        var tmp = mirrorPath + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tmp, encrypted);
        try
        {
            // File.Replace needs an existing target, so the first write uses a move that does not
            // overwrite instead.
            if (File.Exists(mirrorPath))
                File.Replace(tmp, mirrorPath, null);
            else
                File.Move(tmp, mirrorPath, false);
        }
        finally
        {
            // After a successful replace or move the temp file no longer exists. It remains only
            // when that step threw, and is then removed best effort.
            if (File.Exists(tmp))
            {
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    private static void WarnAndQuarantineOnce(string mirrorPath, string reason, Exception? ex)
    {
        // The first caller logs and quarantines, and later callers only quarantine, so every
        // corrupt file is still moved aside.
        if (Interlocked.CompareExchange(ref _corruptMirrorWarningLogged, 1, 0) == 0)
        {
            if (ex is not null)
                Log.Warning(ex, "ControlCenter.License.license_service_mirror okunamadı (tek uyarı); license_profile.json yedeklenecek. reason={Reason} path={Path}", reason, mirrorPath);
            else
                Log.Warning("ControlCenter.License.license_service_mirror okunamadı (tek uyarı); license_profile.json yedeklenecek. reason={Reason} path={Path}", reason, mirrorPath);

            TryQuarantineCorruptMirrorFile(mirrorPath);
            return;
        }

        TryQuarantineCorruptMirrorFile(mirrorPath);
    }

    private static void TryQuarantineCorruptMirrorFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir))
                return;
            // The stamp has one-second resolution; for example mirror.json becomes
            // mirror.corrupt-yyyyMMddHHmmss.json. If a backup with the same stamp already exists,
            // the corrupt file stays in place.
            var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var backupName = Path.GetFileNameWithoutExtension(path) + ".corrupt-" + stamp + Path.GetExtension(path);
            var backupPath = Path.Combine(dir, backupName);
            if (File.Exists(backupPath))
                return;
            File.Move(path, backupPath);
        }
        catch
        {
            // ignore
        }
    }
}
