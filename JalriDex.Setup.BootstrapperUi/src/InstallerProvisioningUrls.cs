/*
 * Chooses the central-server root URLs the installer writes after a successful license resolve.
 * TryResolveProvisioningBaseUrls takes the public base from the response's publicBaseUrl. If that
 * is unusable it takes the root of the resolve-license URL that succeeded, and failing both a
 * fixed root. The update base comes from the response or falls back to the public base. Every
 * candidate first passes through RewriteStaleMerkezBase, which swaps listed retired hosts for the
 * fixed root. IsProhibitedMerkezHost rejects local hosts unless the environment switch is set.
 */
using System;
using Shared.Contracts.DTOs;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Lisans girişi: merkez API temel adresini çözme. Localhost kökleri varsayılan olarak yazılmaz.
/// </summary>
internal static class InstallerProvisioningUrls
{
    /// <summary>`JALRIDEX_INSTALLER_ALLOW_LOCALHOST_PROVISIONING=1` — loopback köklerinin yazılmasını bilinçli açar.</summary>
    internal static bool AllowLocalhostProvisioningForWrite() =>
        string.Equals(
            Environment.GetEnvironmentVariable("JALRIDEX_INSTALLER_ALLOW_LOCALHOST_PROVISIONING"),
            "1",
            StringComparison.OrdinalIgnoreCase);

    internal static bool IsProhibitedMerkezHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return true;
        }

        var h = host.Trim();
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (h.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (h.Equals("::1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Başarıyla çağrılan <c>…/api/license/resolve</c> adresinden merkez kökünü (şema + host + port) türetir; sonda '/' olmaz.
    /// </summary>
    internal static bool TryDeriveMerkezBaseFromResolveLicenseUrl(string? resolveLicenseAbsoluteUrl, out string rootNoTrailingSlash)
    {
        rootNoTrailingSlash = "";
        if (string.IsNullOrWhiteSpace(resolveLicenseAbsoluteUrl))
        {
            return false;
        }

        if (!Uri.TryCreate(resolveLicenseAbsoluteUrl.Trim(), UriKind.Absolute, out var u))
        {
            return false;
        }

        rootNoTrailingSlash = (u.Scheme + "://" + u.Authority).TrimEnd('/');
        return !string.IsNullOrWhiteSpace(rootNoTrailingSlash);
    }

    /// <summary>
    /// Lisans doğrulama yanıtından <c>publicBaseUrl</c> ve <c>updateBaseUrl</c> çözülür; yanıttaki kök kullanılamazsa başarılı resolve-license adresinden türetilen kök alınır.
    /// Yasaklı (localhost) <c>updateBaseUrl</c> yerine merkez kökü yazılır.
    /// </summary>
    internal static bool TryResolveProvisioningBaseUrls(
        LicenseResolveDto dto,
        string? successfulResolveLicenseAbsoluteUrl,
        out string publicBaseUrl,
        out string updateBaseUrl,
        out string source,
        out string? blockingMessage)
    {
        blockingMessage = null;
        publicBaseUrl = "";
        updateBaseUrl = "";
        source = "";

        // The switch is read once, so every check below uses the same state.
        var dev = AllowLocalhostProvisioningForWrite();
        // Sıra: yanıttaki publicBaseUrl, sonra başarılı /api/license/resolve adresinden türetilen kök.
        // localhost/loopback/makine adı kökleri yalnızca JALRIDEX_INSTALLER_ALLOW_LOCALHOST_PROVISIONING=1 ile kabul edilir.
        _ = TryDeriveMerkezBaseFromResolveLicenseUrl(successfulResolveLicenseAbsoluteUrl, out var derivedMerkez);
        // All three candidates are normalised the same way: trimmed, with no trailing slash, and
        // with retired hosts rewritten to the fixed root.
        derivedMerkez = RewriteStaleMerkezBase((derivedMerkez ?? "").Trim().TrimEnd('/'));
        var pubRaw = RewriteStaleMerkezBase((dto.PublicBaseUrl ?? "").Trim().TrimEnd('/'));
        var updRaw = RewriteStaleMerkezBase((dto.UpdateBaseUrl ?? "").Trim().TrimEnd('/'));

        string? primary = null;
        if (!string.IsNullOrEmpty(pubRaw) &&
            Uri.TryCreate(pubRaw, UriKind.Absolute, out var pUri) &&
            (!IsProhibitedMerkezHost(pUri.Host) || dev))
        {
            primary = pubRaw;
        }

        if (primary is null &&
            !string.IsNullOrEmpty(derivedMerkez) &&
            Uri.TryCreate(derivedMerkez, UriKind.Absolute, out var dUri) &&
            (!IsProhibitedMerkezHost(dUri.Host) || dev))
        {
            primary = derivedMerkez;
        }

        if (primary is null && dev &&
            !string.IsNullOrEmpty(pubRaw) &&
            Uri.TryCreate(pubRaw, UriKind.Absolute, out _))
        {
            primary = pubRaw;
        }

        // Hiçbir kök bulunamazsa sabit yedek merkez kökü.
        if (string.IsNullOrEmpty(primary))
        {
            // When no candidate qualifies, the fixed root is used after passing through the same
            // rewrite.
            var staleRec = RewriteStaleMerkezBase("https://203.0.113.10:6443/".Trim().TrimEnd('/'));
            if (!string.IsNullOrEmpty(staleRec))
            {
                primary = staleRec;
            }
        }

        if (string.IsNullOrEmpty(primary))
        {
            blockingMessage =
                "Merkez sunucu adresi bulunamadı. Sunucu resolve-license yanıtında publicBaseUrl boş veya geçersiz; bağlantı URL’sinden türetilemedi.";
            return false;
        }

        var primaryNormTrim = primary.TrimEnd('/');
        var pubDevOrOk = !string.IsNullOrEmpty(pubRaw) &&
                         Uri.TryCreate(pubRaw, UriKind.Absolute, out var pubValidate) &&
                         (!IsProhibitedMerkezHost(pubValidate.Host) || dev);
        var pubNormTrim = pubRaw.TrimEnd('/');
        var derivedNormTrim = derivedMerkez.TrimEnd('/');

        // The source label says which candidate won. "ResolveLicenseResponse" means the accepted
        // publicBaseUrl equals the chosen root, and "SuccessfulAttemptUrl" means the derived root
        // does. Any other case, including the fixed fallback root, is also labelled
        // "ResolveLicenseResponse". Comparisons ignore case and a trailing slash.
        if (pubDevOrOk && string.Equals(pubNormTrim, primaryNormTrim, StringComparison.OrdinalIgnoreCase))
        {
            source = "ResolveLicenseResponse";
        }
        else if (!string.IsNullOrEmpty(derivedNormTrim) &&
                 string.Equals(derivedNormTrim, primaryNormTrim, StringComparison.OrdinalIgnoreCase))
        {
            source = "SuccessfulAttemptUrl";
        }
        else
        {
            source = "ResolveLicenseResponse";
        }

        publicBaseUrl = primary;

        // The response's update URL is used only when it is absolute and its host is allowed (or
        // dev is set). A prohibited, unparsable or empty value falls back to publicBaseUrl, so on
        // success the update base is never empty.
        if (!string.IsNullOrEmpty(updRaw) && Uri.TryCreate(updRaw, UriKind.Absolute, out var provUpdU))
        {
            updateBaseUrl = !IsProhibitedMerkezHost(provUpdU.Host) || dev ? updRaw : publicBaseUrl;
        }
        else if (!string.IsNullOrEmpty(updRaw))
        {
            updateBaseUrl = publicBaseUrl;
        }
        else
        {
            updateBaseUrl = publicBaseUrl;
        }

        return true;
    }

    /// <summary>
    /// Kullanımdan kalkmış merkez host'larını sabit merkez köküyle değiştirir; diğer adresleri kırpıp döndürür.
    /// </summary>
    internal static string RewriteStaleMerkezBase(string? url)
    {
        // Empty input gives "". A non-absolute value is returned trimmed, with any trailing slash
        // kept. An absolute URL on a host that is not retired is trimmed and loses its trailing
        // slash. A retired host returns the fixed root, and the original path and port are
        // dropped.
        if (string.IsNullOrWhiteSpace(url))
        {
            return "";
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
        {
            return url.Trim();
        }

        if (!IsStaleMerkezHost(u.Host))
        {
            return url.Trim().TrimEnd('/');
        }

        var rec = "https://203.0.113.10:6443/".Trim().TrimEnd('/');
        return string.IsNullOrEmpty(rec) ? url.Trim() : rec;
    }

    /// <summary>
    /// Exact, case-insensitive comparison against a fixed list of three hosts; subdomains of the
    /// listed names do not match.
    /// </summary>
    internal static bool IsStaleMerkezHost(string? host)
    {
        var h = (host ?? "").Trim();
        return h.Equals("api.vendor-central.example", StringComparison.OrdinalIgnoreCase) ||
               h.Equals("www.vendor-central.example", StringComparison.OrdinalIgnoreCase) ||
               h.Equals("203.0.113.20", StringComparison.OrdinalIgnoreCase);
    }
}
