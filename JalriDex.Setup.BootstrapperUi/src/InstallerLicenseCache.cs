/*
 * Reads the license data that a previous install left on disk, so that a repair or modify run can
 * reuse it. Two sources are read separately, and a failure in either is swallowed: the legacy
 * license.json becomes a LicenseDiskSnapshot, and the body of license_profile.json becomes a
 * LicenseProfileRepairDto; a client id from client_config.json is read alongside them. The first
 * source that passes its usability check, with license.json tried first, becomes the base
 * snapshot. The other source can only fill fields the base left blank. A separate entry point
 * reads the mirror/cloud flags from the profile file and falls back to true.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Contracts;
using Shared.Contracts.Licensing;
using Shared.Contracts.Models;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Shape of license.json and also the merged result handed to callers; the JSON names are fixed by
/// the attributes.
/// </summary>
internal sealed class LicenseDiskSnapshot
{
    [JsonPropertyName("dealerId")] public string? DealerId { get; set; }

    [JsonPropertyName("brandingPackageId")] public string? BrandingPackageId { get; set; }

    [JsonPropertyName("isOfflineActivated")] public bool IsOfflineActivated { get; set; }

    [JsonPropertyName("licenseKeyMasked")] public string? LicenseKeyMasked { get; set; }
    [JsonPropertyName("licenseKey")] public string? LicenseKey { get; set; }
    [JsonPropertyName("customerName")] public string? CustomerName { get; set; }
    [JsonPropertyName("packageCode")] public string? PackageCode { get; set; }
    [JsonPropertyName("publicBaseUrl")] public string? PublicBaseUrl { get; set; }
    [JsonPropertyName("updateBaseUrl")] public string? UpdateBaseUrl { get; set; }
    [JsonPropertyName("clientLimit")] public int? ClientLimit { get; set; }
    [JsonPropertyName("storageLimitGb")] public int? StorageLimitGb { get; set; }

    /// <summary>Lisans anahtarının <see cref="LicenseKeyIdentifiers.HashPrefix16"/> değeri.</summary>
    [JsonPropertyName("licenseKeyHashPrefix16")]
    public string? LicenseKeyHashPrefix16 { get; set; }

    [JsonPropertyName("isActivated")] public bool IsActivated { get; set; }

    /// <summary>cc_clients.id — ProgramData\client_config.json içinden.</summary>
    [JsonPropertyName("controlCenterClientId")]
    public string? ControlCenterClientId { get; set; }

    [JsonPropertyName("customerId")] public string? CustomerId { get; set; }
}

/// <summary>
/// Lets the profile body sit under either casing; ResolveMirrorCloudForRepairInstall takes the
/// lowercase one first.
/// </summary>
internal sealed class LicenseProfileEnvelopeDto
{
    public LicenseProfileInnerDto? profile { get; set; }
    public LicenseProfileInnerDto? Profile { get; set; }
}

internal sealed class LicenseProfileInnerDto
{
    /// <summary>
    /// Nullable so that a missing flag leaves the caller's default of true in place.
    /// </summary>
    public bool? isMirrorEnabled { get; set; }
    public bool? isCloudEnabled { get; set; }
}

/// <summary>
/// Profile fields used for repair; DealerId and CustomerId are Guids here but strings in the
/// snapshot, converted with the "D" format, and Guid.Empty counts as absent.
/// </summary>
internal sealed class LicenseProfileRepairDto
{
    public string? LicenseKey { get; set; }
    public string? LicenseKeyMasked { get; set; }
    public string? BrandingPackageId { get; set; }
    public Guid? DealerId { get; set; }
    public Guid? CustomerId { get; set; }
    public string? PackageCode { get; set; }
    public string? CustomerName { get; set; }
    public bool? IsOfflineActivated { get; set; }
    public string? PublicBaseUrl { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? UpdateBaseUrl { get; set; }
    public int? ClientLimit { get; set; }
    public int? StorageLimitGb { get; set; }
    public LicenseStatus? LicenseStatus { get; set; }
}

internal static class InstallerLicenseCache
{
    /// <summary>
    /// Both paths are recomputed on every access under the common application data folder.
    /// </summary>
    public static string LicenseJsonPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "license.json");

    public static string LicenseProfileJsonPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "license_profile.json");

    /// <summary>Yerelde kayıtlı mirror/cloud bayrakları; yoksa varsayılan true (Repair uyumlu).</summary>
    public static void ResolveMirrorCloudForRepairInstall(out bool mirror, out bool cloud)
    {
        // Set before any read, so a missing file, unparsable JSON, a missing profile or a null
        // flag all leave true; for example, a profile holding only isMirrorEnabled false gives
        // mirror false and cloud true.
        mirror = true;
        cloud = true;
        try
        {
            var path = LicenseProfileJsonPath;
            if (!File.Exists(path))
                return;
            var raw = File.ReadAllText(path);
            var env = JsonSerializer.Deserialize<LicenseProfileEnvelopeDto>(raw, Json);
            var inner = env?.profile ?? env?.Profile;
            if (inner is null)
                return;
            if (inner.isMirrorEnabled is { } m)
                mirror = m;
            if (inner.isCloudEnabled is { } c)
                cloud = c;
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Repair/Modify için: önce legacy <c>license.json</c>; kullanılamazsa veya dosya yoksa
    /// <c>license_profile.json</c> gövdesinden anahtar ve kimlik okunur.
    /// </summary>
    public static bool TryLoadForRepairUpdate(out LicenseDiskSnapshot? snapshot)
    {
        // Stays null whenever the method returns false.
        snapshot = null;
        LicenseDiskSnapshot? fromJson = null;
        // Each file has its own try, so a broken license.json does not block the profile fallback.
        try
        {
            var path = LicenseJsonPath;
            if (File.Exists(path))
            {
                var raw = File.ReadAllText(path);
                fromJson = JsonSerializer.Deserialize<LicenseDiskSnapshot>(raw, Json);
            }
        }
        catch
        {
            fromJson = null;
        }

        LicenseProfileRepairDto? fromProfile = null;
        try
        {
            if (File.Exists(LicenseProfileJsonPath))
                fromProfile = TryReadLicenseProfileRepairDto(LicenseProfileJsonPath);
        }
        catch
        {
            fromProfile = null;
        }

        // Read once and passed to whichever branch wins; a blank or non-GUID value arrives as
        // null.
        var clientId = TryReadProgramDataClientIdBestEffort();

        // license.json wins when usable, and the profile only fills its blanks; for example, a
        // masked key with no PublicBaseUrl keeps that key and takes the profile's PublicBaseUrl,
        // or its ApiBaseUrl if that is blank.
        if (DiskSnapshotUsableForRepair(fromJson))
        {
            snapshot = fromJson!;
            MergeProfileRepairIntoSnapshot(snapshot, fromProfile, clientId);
            return true;
        }

        // Here the profile is the base, and license.json, even when it is unusable on its own,
        // fills the remaining blanks, including its ControlCenterClientId when client_config.json
        // gave none.
        if (fromProfile is not null && ProfileRepairDtoUsable(fromProfile))
        {
            snapshot = MapProfileRepairToSnapshot(fromProfile, clientId);
            MergeJsonIntoSnapshot(snapshot, fromJson);
            return true;
        }

        // Reached when neither source has a masked key, branding id or full key, or when the
        // profile carries a status other than Active.
        return false;
    }

    /// <summary>Geriye dönük takma ad.</summary>
    public static bool TryLoad(out LicenseDiskSnapshot? snapshot) =>
        TryLoadForRepairUpdate(out snapshot);

    /// <summary>
    /// Only the masked key, the branding id and the full key count; any one non-blank value is
    /// enough, and IsActivated is not checked.
    /// </summary>
    public static bool IsSnapshotUsableForRepair(LicenseDiskSnapshot? s)
    {
        if (s is null)
            return false;
        if (!string.IsNullOrWhiteSpace(s.LicenseKeyMasked) || !string.IsNullOrWhiteSpace(s.BrandingPackageId))
            return true;
        return !string.IsNullOrWhiteSpace(s.LicenseKey);
    }

    private static bool DiskSnapshotUsableForRepair(LicenseDiskSnapshot? s) =>
        IsSnapshotUsableForRepair(s);

    /// <summary>
    /// An explicit non-Active status rejects the profile even when it has a key, while a missing
    /// status is accepted.
    /// </summary>
    private static bool ProfileRepairDtoUsable(LicenseProfileRepairDto p)
    {
        if (p.LicenseStatus is { } st && st != LicenseStatus.Active)
            return false;
        return !string.IsNullOrWhiteSpace(p.LicenseKey)
               || !string.IsNullOrWhiteSpace(p.LicenseKeyMasked)
               || !string.IsNullOrWhiteSpace(p.BrandingPackageId);
    }

    /// <summary>
    /// The body may be nested under "profile" or "Profile", checked in that order, or may be the
    /// root itself; parse errors propagate to the caller's catch.
    /// </summary>
    private static LicenseProfileRepairDto? TryReadLicenseProfileRepairDto(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        foreach (var prop in new[] { "profile", "Profile" })
        {
            if (root.TryGetProperty(prop, out var el))
                return JsonSerializer.Deserialize<LicenseProfileRepairDto>(el, Json);
        }

        return JsonSerializer.Deserialize<LicenseProfileRepairDto>(root, Json);
    }

    /// <summary>
    /// Trims every string and turns blanks into null; IsActivated is set to true, because this runs
    /// only after ProfileRepairDtoUsable passes; for example, the key "  K1 " is stored as "K1" and
    /// hashed as "K1".
    /// </summary>
    private static LicenseDiskSnapshot MapProfileRepairToSnapshot(LicenseProfileRepairDto p, string? clientId)
    {
        var key = (p.LicenseKey ?? "").Trim();
        var hash = string.IsNullOrWhiteSpace(key) ? null : LicenseKeyIdentifiers.HashPrefix16(key);
        return new LicenseDiskSnapshot
        {
            DealerId = p.DealerId is { } g && g != Guid.Empty ? g.ToString("D") : null,
            BrandingPackageId = string.IsNullOrWhiteSpace(p.BrandingPackageId) ? null : p.BrandingPackageId!.Trim(),
            LicenseKeyMasked = string.IsNullOrWhiteSpace(p.LicenseKeyMasked) ? null : p.LicenseKeyMasked!.Trim(),
            LicenseKey = string.IsNullOrWhiteSpace(key) ? null : key,
            CustomerName = string.IsNullOrWhiteSpace(p.CustomerName) ? null : p.CustomerName!.Trim(),
            PackageCode = string.IsNullOrWhiteSpace(p.PackageCode) ? null : p.PackageCode!.Trim(),
            IsOfflineActivated = p.IsOfflineActivated ?? false,
            PublicBaseUrl = CoalesceUrl(p.PublicBaseUrl, p.ApiBaseUrl),
            UpdateBaseUrl = string.IsNullOrWhiteSpace(p.UpdateBaseUrl) ? null : p.UpdateBaseUrl!.Trim(),
            ClientLimit = p.ClientLimit,
            StorageLimitGb = p.StorageLimitGb,
            LicenseKeyHashPrefix16 = hash,
            IsActivated = true,
            ControlCenterClientId = clientId,
            CustomerId = p.CustomerId is { } c && c != Guid.Empty ? c.ToString("D") : null
        };
    }

    /// <summary>
    /// Returns the first non-blank argument, trimmed; ("", "  b ") gives "b", and two blanks give
    /// null.
    /// </summary>
    private static string? CoalesceUrl(string? a, string? b)
    {
        if (!string.IsNullOrWhiteSpace(a))
            return (a ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(b))
            return (b ?? "").Trim();
        return null;
    }

    /// <summary>
    /// Fill-only merge: a string counts as missing when it is null or whitespace, while the limits
    /// count as missing only when null, so a stored 0 is kept.
    /// </summary>
    private static void MergeProfileRepairIntoSnapshot(LicenseDiskSnapshot t, LicenseProfileRepairDto? p, string? clientId)
    {
        // Without a profile, only the client id can be filled.
        if (p is null)
        {
            if (!string.IsNullOrWhiteSpace(clientId) && string.IsNullOrWhiteSpace(t.ControlCenterClientId))
                t.ControlCenterClientId = clientId;
            return;
        }

        if (string.IsNullOrWhiteSpace(t.DealerId) && p.DealerId is { } d && d != Guid.Empty)
            t.DealerId = d.ToString("D");
        if (string.IsNullOrWhiteSpace(t.BrandingPackageId) && !string.IsNullOrWhiteSpace(p.BrandingPackageId))
            t.BrandingPackageId = p.BrandingPackageId!.Trim();
        if (string.IsNullOrWhiteSpace(t.LicenseKeyMasked) && !string.IsNullOrWhiteSpace(p.LicenseKeyMasked))
            t.LicenseKeyMasked = p.LicenseKeyMasked!.Trim();
        // The hash is computed only when the key is filled here and no hash exists; an existing
        // hash is left as it is.
        if (string.IsNullOrWhiteSpace(t.LicenseKey) && !string.IsNullOrWhiteSpace(p.LicenseKey))
        {
            t.LicenseKey = p.LicenseKey!.Trim();
            if (string.IsNullOrWhiteSpace(t.LicenseKeyHashPrefix16))
                t.LicenseKeyHashPrefix16 = LicenseKeyIdentifiers.HashPrefix16(t.LicenseKey);
        }

        if (string.IsNullOrWhiteSpace(t.PublicBaseUrl))
        {
            var u = CoalesceUrl(p.PublicBaseUrl, p.ApiBaseUrl);
            if (!string.IsNullOrWhiteSpace(u))
                t.PublicBaseUrl = u;
        }

        if (string.IsNullOrWhiteSpace(t.UpdateBaseUrl) && !string.IsNullOrWhiteSpace(p.UpdateBaseUrl))
            t.UpdateBaseUrl = p.UpdateBaseUrl!.Trim();
        if (string.IsNullOrWhiteSpace(t.CustomerName) && !string.IsNullOrWhiteSpace(p.CustomerName))
            t.CustomerName = p.CustomerName!.Trim();
        if (string.IsNullOrWhiteSpace(t.PackageCode) && !string.IsNullOrWhiteSpace(p.PackageCode))
            t.PackageCode = p.PackageCode!.Trim();
        if (string.IsNullOrWhiteSpace(t.CustomerId) && p.CustomerId is { } cc && cc != Guid.Empty)
            t.CustomerId = cc.ToString("D");
        t.ClientLimit ??= p.ClientLimit;
        t.StorageLimitGb ??= p.StorageLimitGb;
        // The client id from client_config.json fills the field only when license.json left it
        // blank.
        if (!string.IsNullOrWhiteSpace(clientId) && string.IsNullOrWhiteSpace(t.ControlCenterClientId))
            t.ControlCenterClientId = clientId;
    }

    /// <summary>
    /// Same fill-only rule in the other direction; IsOfflineActivated, IsActivated and the stored
    /// hash of the legacy file are not copied, and the hash is recomputed only when this call fills
    /// the key.
    /// </summary>
    private static void MergeJsonIntoSnapshot(LicenseDiskSnapshot t, LicenseDiskSnapshot? j)
    {
        if (j is null)
            return;
        if (string.IsNullOrWhiteSpace(t.DealerId) && !string.IsNullOrWhiteSpace(j.DealerId))
            t.DealerId = j.DealerId.Trim();
        if (string.IsNullOrWhiteSpace(t.BrandingPackageId) && !string.IsNullOrWhiteSpace(j.BrandingPackageId))
            t.BrandingPackageId = j.BrandingPackageId.Trim();
        if (string.IsNullOrWhiteSpace(t.LicenseKeyMasked) && !string.IsNullOrWhiteSpace(j.LicenseKeyMasked))
            t.LicenseKeyMasked = j.LicenseKeyMasked.Trim();
        if (string.IsNullOrWhiteSpace(t.LicenseKey) && !string.IsNullOrWhiteSpace(j.LicenseKey))
        {
            t.LicenseKey = j.LicenseKey.Trim();
            if (string.IsNullOrWhiteSpace(t.LicenseKeyHashPrefix16))
                t.LicenseKeyHashPrefix16 = LicenseKeyIdentifiers.HashPrefix16(t.LicenseKey);
        }

        if (string.IsNullOrWhiteSpace(t.PublicBaseUrl) && !string.IsNullOrWhiteSpace(j.PublicBaseUrl))
            t.PublicBaseUrl = j.PublicBaseUrl.Trim();
        if (string.IsNullOrWhiteSpace(t.UpdateBaseUrl) && !string.IsNullOrWhiteSpace(j.UpdateBaseUrl))
            t.UpdateBaseUrl = j.UpdateBaseUrl.Trim();
        if (string.IsNullOrWhiteSpace(t.CustomerName) && !string.IsNullOrWhiteSpace(j.CustomerName))
            t.CustomerName = j.CustomerName.Trim();
        if (string.IsNullOrWhiteSpace(t.PackageCode) && !string.IsNullOrWhiteSpace(j.PackageCode))
            t.PackageCode = j.PackageCode.Trim();
        if (string.IsNullOrWhiteSpace(t.CustomerId) && !string.IsNullOrWhiteSpace(j.CustomerId))
            t.CustomerId = j.CustomerId.Trim();
        t.ClientLimit ??= j.ClientLimit;
        t.StorageLimitGb ??= j.StorageLimitGb;
        if (string.IsNullOrWhiteSpace(t.ControlCenterClientId) && !string.IsNullOrWhiteSpace(j.ControlCenterClientId))
            t.ControlCenterClientId = j.ControlCenterClientId.Trim();
    }

    /// <summary>
    /// Tries "clientId" and then "ClientId"; a value that is not a string makes GetString throw,
    /// which is caught here, so every failure ends as null.
    /// </summary>
    private static string? TryReadProgramDataClientIdBestEffort()
    {
        try
        {
            var path = Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "client_config.json");
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("clientId", out var ce) &&
                !doc.RootElement.TryGetProperty("ClientId", out ce))
                return null;
            // Returns the trimmed text only when it parses as a Guid; text such as "abc" gives
            // null.
            var s = ce.GetString()?.Trim();
            return string.IsNullOrWhiteSpace(s) || !Guid.TryParse(s, out _) ? null : s;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by all the reads; case-insensitive matching lets names such as "licensekey" bind to
    /// LicenseKey.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
