/*
 * Request and response shapes for the public licence, branding, routing, web-sale, licence-token
 * and update-check calls, serialized with System.Text.Json. Most types are plain property bags,
 * and only two carry behaviour. BrandingDto.FromClientBranding copies a ClientBrandingDto field by
 * field, and Default runs that copy on ClientBrandingDto's default instance. UpdateCheckResponse
 * mixes wire fields with JSON-ignored, client-only outcome fields. ApplyClientOutcomeFromFlags
 * derives the outcome from IsUpdateAvailable once the wire fields are filled, and leaves an
 * earlier CheckFailed in place.
 */
using Shared.Contracts.Enums;
using System.Text.Json.Serialization;

namespace Shared.Contracts.DTOs;

/// <summary>
/// LicenseKey is marked required, so an object initializer that leaves it out does not compile, and
/// deserializing JSON without it fails; ClientId may be left null.
/// </summary>
public sealed class PublicLicenseResolveRequest
{
    public required string LicenseKey { get; set; }
    public string? ClientId { get; set; }
}

/// <summary>
/// Both lookup keys are nullable, and nothing in this type requires either one to be set.
/// </summary>
public sealed class PublicBrandingResolveRequest
{
    public string? LicenseKey { get; set; }
    public Guid? DealerId { get; set; }
}

public sealed class PublicRouteResolveRequest
{
    public string? LicenseKey { get; set; }
    public string? ClientId { get; set; }
    public string? Hint { get; set; }
}

/// <summary>
/// Limits and current usage travel together so a caller can compare them directly; usage storage is
/// a double, while the limits are whole gigabytes.
/// </summary>
public sealed class PublicControlPlaneLicenseLimitsDto
{
    public int ClientLimit { get; set; }
    /// <summary>
    /// When EnabledModules is null it is left out of the JSON, so readers see an absent list rather
    /// than an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<LicenseModuleProfileDto>? EnabledModules { get; set; }
    /// <summary>Canonical: 0/null = unlimited; omit per-backup display when null.</summary>
    public int? StorageLimitGb { get; set; }
    /// <summary>Canonical: quota for mirror only; null when Mirror not enabled.</summary>
    public int? MirrorLimitGb { get; set; }
    /// <summary>Canonical: quota for cloud only; null when Cloud not enabled.</summary>
    public int? CloudLimitGb { get; set; }
    public int UsedClientCount { get; set; }
    public double UsedStorageGb { get; set; }
}

public sealed class BrandingDto
{
    /// <summary>
    /// The explicit parameterless constructor lets serializers and callers create an empty instance
    /// alongside the static factories.
    /// </summary>
    public BrandingDto()
    {
    }

    /// <summary>Copies all provider sub-contract fields; keeps both boundary shapes in one place.</summary>
    public static BrandingDto FromClientBranding(ClientBrandingDto source) => new()
    {
        HasDealerProfile = source.HasDealerProfile,
        DealerId = source.DealerId,
        DisplayName = source.DisplayName,
        LogoPath = source.LogoPath,
        LogoAssetVersion = source.LogoAssetVersion,
        PrimaryColor = source.PrimaryColor,
        SecondaryColor = source.SecondaryColor,
        SupportEmail = source.SupportEmail,
        HelpUrl = source.HelpUrl,
        AboutText = source.AboutText,
        LicenseScreenTitle = source.LicenseScreenTitle,
        AppDisplayName = source.AppDisplayName,
        ShortcutName = source.ShortcutName,
        TranslationOverrides = source.TranslationOverrides
    };

    /// <summary>Default package shape for installer manifest fallbacks; does not add a separate client DTO.</summary>
    public static BrandingDto Default() => FromClientBranding(ClientBrandingDto.CreateDefault());

    public bool HasDealerProfile { get; set; }
    public Guid? DealerId { get; set; }
    public string? DisplayName { get; set; }
    public string? LogoPath { get; set; }
    public int LogoAssetVersion { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public string? SupportEmail { get; set; }
    public string? HelpUrl { get; set; }
    public string? AboutText { get; set; }
    public string? LicenseScreenTitle { get; set; }
    public string? AppDisplayName { get; set; }
    public string? ShortcutName { get; set; }
    /// <summary>
    /// When TranslationOverrides is null the property is omitted from the serialized output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? TranslationOverrides { get; set; }
}

/// <summary>
/// IsResolved starts true, so a failed resolution must set it to false explicitly. Endpoints is
/// required, so even a failed result must supply a list, which may be empty.
/// </summary>
public sealed class RouteResolveDto
{
    public bool IsResolved { get; set; } = true;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? NodeId { get; set; }
    public string? NodeName { get; set; }
    public string? PrimaryHost { get; set; }
    public int PrimaryPort { get; set; }
    public required IReadOnlyList<RouteEndpointDto> Endpoints { get; set; }
    public string? DefaultEndpointId { get; set; }
    public bool UsedConfigFallback { get; set; }
}

/// <summary>
/// Admin/desteğe dönük push yolu tanılama çıktısı; lisans anahtarı, tam host veya kimlik doğrulaması yok.
/// </summary>
public sealed class DebugRouteResolveDto
{
    /// <summary>
    /// Route is required and init-only, so a diagnostic result always wraps a route result that
    /// cannot be swapped after construction.
    /// </summary>
    public required RouteResolveDto Route { get; init; }
    public bool FromLicenseAssignment { get; init; }
    public bool FromConfigFallback { get; init; }
    /// <summary>Maskelenmiş girdi (örn. <c>SOLVITIX-****-****</c>); ham anahtar asla yok.</summary>
    public string? MaskedLicenseKey { get; init; }
    /// <summary>
    /// SelectionSummary defaults to an empty string, so readers never get null here.
    /// </summary>
    public string SelectionSummary { get; init; } = "";
}

/// <summary>
/// All three fields are required, so a manifest cannot be built without a version, download address
/// and channel.
/// </summary>
public sealed class UpdateManifestDto
{
    public required string Version { get; set; }
    public required string DownloadUrl { get; set; }
    public required string Channel { get; set; }
}

/// <summary>
/// Property initializers act as defaults: a request whose JSON omits BillingPeriodType or Currency
/// keeps "Monthly" and "TRY".
/// </summary>
public sealed class PublicWebSaleRequest
{
    /// <summary>Ödeme sağlayıcı kodu (örn. <c>manual_eft</c>, <c>iyzico_test</c>).</summary>
    public string Provider { get; set; } = "";
    /// <summary>Satış referansı; manuel EFT'te dekontla eşleşebilecek benzersiz kayıt kimliği.</summary>
    public string TransactionRef { get; set; } = "";
    public string Email { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string? Phone { get; set; }
    public string PackageCode { get; set; } = "";
    public string BillingPeriodType { get; set; } = "Monthly";
    public decimal GrossAmount { get; set; }
    public string Currency { get; set; } = "TRY";
    /// <summary>Opsiyonel; boşsa default dealer. Bilinmeyen slug → <c>DealerNotFound</c>.</summary>
    public string? DealerSlug { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}

public sealed class PublicWebSaleResponse
{
    /// <summary>
    /// The identifiers and WarningCodes are nullable and stay null unless they are set, so readers
    /// check Success and ErrorCode first.
    /// </summary>
    public bool Success { get; set; }
    public bool IdempotentReplay { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseToken { get; set; }
    public Guid? DealerId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? LicenseId { get; set; }
    public Guid? PaymentId { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string>? WarningCodes { get; set; }
}

public sealed class ResolveLicenseTokenRequest
{
    public string Token { get; set; } = "";
}

public sealed class ResolveLicenseTokenResponse
{
    public bool Success { get; set; }
    public string? LicenseKey { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class GenerateLicenseTokenRequest
{
    public string LicenseKey { get; set; } = "";
}

public sealed class GenerateLicenseTokenResponse
{
    public bool Success { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseToken { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// CurrentVersion is required; Platform falls back to "win-x64" when the request does not send it.
/// </summary>
public sealed class UpdateCheckRequest
{
    public required string CurrentVersion { get; set; }
    public string Platform { get; set; } = "win-x64";
    public string? UpdateFeed { get; set; }
    public string? LicenseKey { get; set; }
    public string? ClientId { get; set; }
}

/// <summary>
/// Defaults when the server omits fields: Channel "stable", policy StableOnly, IsUpdateAllowed
/// true. Outcome starts as NoUpdate, the enum's first value.
/// </summary>
public sealed class UpdateCheckResponse
{
    /// <summary>Client RPC only; never sent on the wire (JSON ignore).</summary>
    [JsonIgnore]
    public UpdateCheckOutcome Outcome { get; set; }

    /// <summary>
    /// JsonIgnore keeps the failure text local to the client, so it is never read from or written
    /// to the wire.
    /// </summary>
    [JsonIgnore]
    public string? CheckFailureMessage { get; set; }

    [JsonIgnore]
    public string? CheckFailureDetail { get; set; }

    public bool IsUpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string Channel { get; set; } = "stable";
    public string Message { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    public bool IsMandatory { get; set; }
    public bool IsUpdateRequired { get; set; }
    public string? MinimumRequiredVersion { get; set; }
    public string? MessageKey { get; set; }
    public string? MessageFallback { get; set; }
    /// <summary>Effective update policy from license (resolved by server; client-side hint).</summary>
    public LicenseUpdatePolicy EffectiveUpdatePolicy { get; set; } = LicenseUpdatePolicy.StableOnly;
    /// <summary>True when effective policy allows installing this offered build (client UX hint).</summary>
    public bool IsUpdateAllowed { get; set; } = true;

    /// <summary>Derives <see cref="Outcome"/> from flags unless already <see cref="UpdateCheckOutcome.CheckFailed"/>.</summary>
    public void ApplyClientOutcomeFromFlags()
    {
        // A failed check is sticky. For example, Outcome CheckFailed with IsUpdateAvailable false
        // stays CheckFailed instead of collapsing into NoUpdate, because the unset flag would
        // otherwise hide the failure.
        if (Outcome == UpdateCheckOutcome.CheckFailed)
        {
            return;
        }

        // IsUpdateAvailable true gives UpdateAvailable; false gives NoUpdate, even if Outcome was
        // UpdateAvailable before the call.
        Outcome = IsUpdateAvailable ? UpdateCheckOutcome.UpdateAvailable : UpdateCheckOutcome.NoUpdate;
    }
}

/// <summary>One reachable address of the node a licence is routed to.</summary>
public sealed class RouteEndpointDto
{
    public string EndpointId { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    /// <summary>
    /// UseTls defaults to true, so an endpoint whose JSON leaves the field out is treated as a TLS
    /// endpoint.
    /// </summary>
    public bool UseTls { get; set; } = true;
}
