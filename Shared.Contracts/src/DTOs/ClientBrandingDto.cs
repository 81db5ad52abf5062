/*
 * Plain data contracts for client branding, registration and settings sync, with no behavior
 * beyond one factory method. ClientBrandingDto carries a branding profile, and CreateDefault fills
 * it with built-in values. BrandingCacheEnvelope wraps a profile with cache metadata such as when
 * it was cached and a local logo path. BrandingResolvedState holds the final display values plus
 * text results of the shortcut and window-icon updates. The registration types send a license key
 * and receive a client identity, a token and ClientLicenseInfo, while the settings types describe
 * snapshot fetch, save and bootstrap replies.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Shared.Contracts.DTOs;

/// <summary>
/// Profile may be null, so an envelope can hold cache metadata without a profile.
/// </summary>
public sealed class BrandingCacheEnvelope
{
    public ClientBrandingDto? Profile { get; set; }

    public string? LocalLogoPath { get; set; }

    /// <summary>
    /// A plain DateTime: the Utc suffix is only in the name, and this type does not enforce the
    /// Kind.
    /// </summary>
    public DateTime CachedAtUtc { get; set; }

    public bool BrandingLocked { get; set; }

    public string? LicenseKeyHashPrefix { get; set; }

    public Guid? BoundDealerId { get; set; }
}

/// <summary>
/// Init-only properties fix an instance once it is built, so changing a value means building a new
/// instance; any name left unset keeps the built-in default text.
/// </summary>
public sealed class BrandingResolvedState
{
    public string AppDisplayName { get; init; } = "JalriDex Control Center";
    public string WindowTitle { get; init; } = "JalriDex Control Center";
    public string ShortcutName { get; init; } = "JalriDex Control Center";
    public Guid? DealerId { get; init; }
    public string? LicenseKeyMasked { get; init; }
    public string? LicenseKeyHashPrefix { get; init; }

    public string? SloganLine1 { get; init; }
    public string? SloganLine2 { get; init; }

    public string? LogoPngPath { get; init; }
    public string? ShellIcoPath { get; init; }

    public string? PrimaryColor { get; init; }
    public string? SecondaryColor { get; init; }

    public string? SupportEmail { get; init; }
    public string? HelpUrl { get; init; }

    public DateTime ResolvedAtUtc { get; init; }

    /// <summary>
    /// BrandingSource and IsFallback are not linked: a new instance reports the fallback source
    /// text while IsFallback stays false until it is set.
    /// </summary>
    public string BrandingSource { get; init; } = "EmbeddedFallback";

    public bool IsFallback { get; init; }

    public string? CachePath { get; init; }

    /// <summary>
    /// Both update results are free text that stay "Skipped" when nothing sets them.
    /// </summary>
    public string ShortcutUpdateResult { get; init; } = "Skipped";

    public string WindowIconResult { get; init; } = "Skipped";
}

/// <summary>
/// Properties initialised with null! start as null despite their non-nullable types; only
/// CreateDefault or a deserializer fills them, so code that builds an instance by hand must set
/// each one.
/// </summary>
public sealed class ClientBrandingDto
{
    public bool HasDealerProfile { get; set; }
    public Guid? DealerId { get; set; }

    public string BrandingPackageId { get; set; } = null!;

    public string DisplayName { get; set; } = null!;

    public string? LogoPath { get; set; }
    /// <summary>
    /// Asset versions are ints that stay 0 when unset, which is the value CreateDefault leaves.
    /// </summary>
    public int LogoAssetVersion { get; set; }
    public string? LogoContentType { get; set; }

    public string? IconPath { get; set; }
    public int IconAssetVersion { get; set; }
    public string? IconContentType { get; set; }

    public string PrimaryColor { get; set; } = null!;
    public string SecondaryColor { get; set; } = null!;

    public string SupportEmail { get; set; } = null!;
    public string? SupportPhone { get; set; }
    public string? HelpUrl { get; set; }
    public string? AboutText { get; set; }
    public string LicenseScreenTitle { get; set; } = null!;

    public string AppDisplayName { get; set; } = null!;
    public string ShortcutName { get; set; } = null!;
    public string WindowTitlePrefix { get; set; } = null!;

    public string SloganLine1 { get; set; } = null!;
    public string SloganLine2 { get; set; } = null!;
    public string Tagline { get; set; } = null!;

    /// <summary>
    /// WhenWritingNull drops these properties from System.Text.Json output when they are null, so
    /// the default profile serializes without translation overrides or installer fields.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? TranslationOverrides { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InstallerBrandingPackageStatus { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InstallerBrandingPackagePath { get; set; }

    /// <summary>
    /// Fully ignored by System.Text.Json: these flags are never written to or read from JSON and
    /// live only on the in-memory object.
    /// </summary>
    [JsonIgnore]
    public bool LogoStoredFileMissingOnServer { get; set; }

    [JsonIgnore]
    public bool IconStoredFileMissingOnServer { get; set; }

    /// <summary>
    /// Returns a new instance on every call, so callers can change it freely. Tagline is built from
    /// the same literals as the two slogan lines joined by Environment.NewLine, not from the
    /// properties, so editing a slogan means editing the tagline too. IconPath, DealerId,
    /// SupportPhone and the installer fields keep their type defaults.
    /// </summary>
    public static ClientBrandingDto CreateDefault()
    {
        return new ClientBrandingDto
        {
            HasDealerProfile = false,
            BrandingPackageId = "jalridex",
            DisplayName = "JalriDex Control Center",
            AppDisplayName = "JalriDex Control Center",
            ShortcutName = "JalriDex",
            LicenseScreenTitle = "JalriDex",
            WindowTitlePrefix = "JalriDex",
            SloganLine1 = "Her Zaman Güvende",
            SloganLine2 = "Her Zaman Hazır",
            Tagline = $"Her Zaman Güvende{Environment.NewLine}Her Zaman Hazır",
            PrimaryColor = "#1F8EF1",
            SecondaryColor = "#22C55E",
            SupportEmail = "destek@vendor.example",
            HelpUrl = null,
            AboutText = null,
            LogoPath = null,
            LogoAssetVersion = 0,
            LogoContentType = null,
            TranslationOverrides = null
        };
    }
}

public sealed class LicenseModuleProfileDto
{
    /// <summary>
    /// required makes object initializers set ModuleCode; LimitValue may stay null, leaving the
    /// limit unset.
    /// </summary>
    public required string ModuleCode { get; set; }
    public bool IsEnabled { get; set; }
    public int? LimitValue { get; set; }
}

/// <summary>
/// LicenseKey and ClientName must be set at construction, while the machine identity fields are
/// optional and may be null.
/// </summary>
public sealed class ClientRegistrationRequest
{
    public required string LicenseKey { get; set; }

    public required string ClientName { get; set; }

    public string? MachineId { get; set; }
    public string? MachineName { get; set; }
}

/// <summary>
/// Nothing here keeps IsSuccess consistent with the other fields: the error and identity fields are
/// all nullable and each may be absent.
/// </summary>
public sealed class ClientRegistrationResponse
{
    public bool IsSuccess { get; set; }

    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }

    public Guid? ClientId { get; set; }

    public int? ClientSerialNo { get; set; }

    public int? LicenseSerialNo { get; set; }

    public string? ClientNumber { get; set; }

    public string? LicenseNumber { get; set; }

    public string? Token { get; set; }

    public DateTime? TokenExpiry { get; set; }

    public ClientLicenseInfo? LicenseInfo { get; set; }
}

public sealed class ClientLicenseInfo
{
    public Models.LicenseType Type { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime? ExpiryDate { get; set; }

    public long Features { get; set; }

    public bool IsValid { get; set; }
}

/// <summary>
/// ServerUtcNow is nullable here, unlike in the bootstrap reply.
/// </summary>
public sealed class ClientSettingsSnapshotResponse
{
    public bool Found { get; set; }
    public long SnapshotId { get; set; }
    public string SourceEndpoint { get; set; } = string.Empty;
    public string ConfigurationJson { get; set; } = string.Empty;
    public DateTime? UpdatedAtUtc { get; set; }
    public DateTime? ServerUtcNow { get; set; }
}

public sealed class ClientSettingsSnapshotSaveResponse
{
    public bool Success { get; set; }
    public long SnapshotId { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/// <summary>
/// ShouldPullSnapshot and ConflictDetected are independent flags; ConflictMessage is an empty
/// string, not null, when no message is given.
/// </summary>
public sealed class ClientSettingsBootstrapResponse
{
    public bool Found { get; set; }
    public long SnapshotId { get; set; }
    public string SourceEndpoint { get; set; } = string.Empty;
    public string ConfigurationJson { get; set; } = string.Empty;
    public DateTime? UpdatedAtUtc { get; set; }
    /// <summary>
    /// Stamped from the local clock when the object is constructed, so a reply deserialized without
    /// this field carries the receiver's construction time rather than the server's.
    /// </summary>
    public DateTime ServerUtcNow { get; set; } = DateTime.UtcNow;
    public bool ShouldPullSnapshot { get; set; }
    public bool ConflictDetected { get; set; }
    public string ConflictMessage { get; set; } = string.Empty;
}
