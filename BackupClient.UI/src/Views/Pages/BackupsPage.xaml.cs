namespace BackupClient.UI.Views.Pages;

/// <summary>Bağlı yedek satırlarında UI etiketi.</summary>
public enum BackupSourceKind
{
    /// <summary>
    /// The source kind of a linked backup row, used to pick its UI label.
    /// </summary>
    Local,
    Service,
    Ftp,
    Cloud
}
