using Shared.Security.Certificates;
using Shared.Security.Hashing;
using Serilog;

namespace BackupClient.Security;

/// <summary>
/// Client tarafı kimlik doğrulama servisi
/// </summary>
public sealed class ClientAuthService
{
    private readonly PasswordHasher _passwordHasher;
    private readonly CertificateManager _certificateManager;
    private readonly ILogger _logger = Log.ForContext<ClientAuthService>();
    private string? _currentToken;
    private DateTime? _tokenExpiry;
    private readonly HashSet<string> _permissions = new();
    /// <summary>
    /// <see cref="SetOfflineLocalSession"/> — merkez API ile yetkilendirme yok.
    /// </summary>
    public const string OfflineLocalSessionToken = "offline-local-session";
    private bool _permissionsExplicitlySet;

    public ClientAuthService(
        PasswordHasher passwordHasher,
        CertificateManager certificateManager)
    {
        _passwordHasher = passwordHasher;
        _certificateManager = certificateManager;
    }

    /// <summary>
    /// A token without an expiry, or one whose expiry is not after the current UTC time, counts as
    /// signed out; expiresAt should be UTC for this comparison.
    /// </summary>
    public bool IsAuthenticated => _currentToken != null && _tokenExpiry.HasValue && _tokenExpiry.Value > DateTime.UtcNow;

    /// <summary>
    /// API çağrılmadan yerel oturum (çevrimdışı). <see cref="IsOfflineLocalSession"/> ile ayırt edilir; <see cref="GetToken"/> <see cref="OfflineLocalSessionToken"/> döner.
    /// </summary>
    public void SetOfflineLocalSession()
    {
        _currentToken = OfflineLocalSessionToken;
        _tokenExpiry = DateTime.UtcNow.AddDays(365);
        // The offline session starts with no stored permissions and the explicit flag cleared, so
        // an earlier server session's list does not carry over.
        _permissions.Clear();
        _permissionsExplicitlySet = false;
        _logger.Information("Yerel çevrimdışı oturum açıldı (merkez API atlandı)");
    }

    public bool IsOfflineLocalSession => string.Equals(_currentToken, OfflineLocalSessionToken, StringComparison.Ordinal);

    /// <summary>
    /// Permissions and the explicit flag are left as they are, so a list set for a previous token
    /// still applies.
    /// </summary>
    public void SetToken(string token, DateTime expiresAt)
    {
        _currentToken = token;
        _tokenExpiry = expiresAt;
        _logger.Information("Token ayarlandı, süre: {Expiry}", expiresAt);
    }

    public string? GetToken()
    {
        return IsAuthenticated ? _currentToken : null;
    }

    public void Logout()
    {
        _currentToken = null;
        _tokenExpiry = null;
        _permissions.Clear();
        _permissionsExplicitlySet = false;
        _logger.Information("Oturum kapatıldı");
    }

    public void SetPermissions(IEnumerable<string> permissions)
    {
        _permissions.Clear();
        foreach (var p in permissions)
        {
            _permissions.Add(p.ToLowerInvariant());
        }
        _permissionsExplicitlySet = true;
    }

    /// <summary>
    /// Oturum varken permissions varsayılan olarak tam yetki ("demo" ve geri uyum için);
    /// SetPermissions ile liste verildiyse sadece o anahtarlar
    /// </summary>
    public bool HasPermission(string permission)
    {
        // The offline session token grants every permission, whatever SetPermissions stored and
        // whether or not the expiry has passed.
        if (_currentToken == OfflineLocalSessionToken)
        {
            return true;
        }

        // While a live token exists and SetPermissions has not been called since the last session
        // reset, every permission is granted; an explicit empty list therefore denies everything.
        if (IsAuthenticated && !_permissionsExplicitlySet)
        {
            return true;
        }

        // Stored keys are lower-cased in SetPermissions, so the check is case-insensitive for the
        // invariant culture.
        return _permissions.Contains(permission.ToLowerInvariant());
    }

    public bool ValidateClientCertificate(string certificatePath, string? password = null)
    {
        var cert = _certificateManager.LoadCertificate(certificatePath, password);
        if (cert == null)
        {
            _logger.Warning("Sertifika yüklenemedi: {Path}", certificatePath);
            return false;
        }

        var isValid = _certificateManager.ValidateCertificate(cert);
        _logger.Information("Sertifika doğrulaması: {Valid}, Thumbprint: {Thumbprint}", isValid, cert.Thumbprint);
        return isValid;
    }
}
