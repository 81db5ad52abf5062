namespace BackupClient.UI.ViewModels;

/// <summary>Mirror panelinde türetilmiş durum; Türkçe metni View/dilden (UiLanguageService) türet.</summary>
public static class MirrorHealthUiKeys
{
    /// <summary>
    /// The mirror brush converter compares these keys ignoring case. Renaming a key changes the
    /// colour that key maps to.
    /// </summary>
    public const string None = "None";
    public const string Completed = "Completed";
    public const string Stale = "Stale";
    public const string Critical = "Critical";
}
