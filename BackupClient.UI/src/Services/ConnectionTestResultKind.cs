namespace BackupClient.UI.Services;

/// <summary>
/// SMB / paylaşılan depolama "bağlantı testi" sonucu; giriş denemeleri için fırlatılan
/// <see cref="System.UnauthorizedAccessException" /> üst mesajından ayrı tutulur.
/// </summary>
public enum ConnectionTestResultKind
{
    /// <summary>
    /// The three outcomes of a connection test, ordered from success to error.
    /// </summary>
    Success,
    Warning,
    Error
}
