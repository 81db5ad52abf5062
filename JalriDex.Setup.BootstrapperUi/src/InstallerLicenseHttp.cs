/*
 * Builds an HttpClient for the license API from a base address and timeout, choosing a default
 * client or one with a custom certificate callback from the scheme and an environment flag.
 */
using System;
using System.Net.Http;

namespace JalriDex.Setup.BootstrapperUi;

/// <summary>
/// Lisans API kökü için HttpClient verir. HTTPS'te JALRIDEX_INSTALLER_STRICT_TLS=1 değilse
/// sunucu sertifikası doğrulanmaz.
/// </summary>
internal static class InstallerLicenseHttp
{
    /// <summary>
    /// Only the value "1" turns it on; an unset variable or any other value counts as off.
    /// </summary>
    internal static bool UseStrictTls =>
        string.Equals(Environment.GetEnvironmentVariable("JALRIDEX_INSTALLER_STRICT_TLS"), "1", StringComparison.OrdinalIgnoreCase);

    public static HttpClient CreateForLicenseApiRoot(Uri baseAddress, TimeSpan timeout)
    {
        if (baseAddress.Scheme != Uri.UriSchemeHttps)
            return new HttpClient { BaseAddress = baseAddress, Timeout = timeout };

        if (UseStrictTls)
            return new HttpClient { BaseAddress = baseAddress, Timeout = timeout };

        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
        };

        // disposeHandler is true, so disposing the returned client also disposes the handler.
        return new HttpClient(handler, disposeHandler: true) { BaseAddress = baseAddress, Timeout = timeout };
    }
}
