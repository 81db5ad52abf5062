/*
 * Bindable row for one step of the server backup dialog, holding a fixed key and icon, a
 * changeable title and a state.
 */
using BackupClient.UI;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupClient.UI.ViewModels;

/// <summary>
/// Sunucu yedeği modalındaki tek bir sıralı aşama satırı.
/// </summary>
public partial class BackupStageRowVm : ObservableObject
{
    public string Key { get; }
    public string IconGlyph { get; }

    /// <summary>
    /// Changing State also raises a change notice for IsActive, so bindings to that derived flag
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    private BackupStageUiState _state;

    public bool IsActive => State == BackupStageUiState.Active;

    [ObservableProperty]
    private string _title = "";

    public BackupStageRowVm(string key, string iconGlyph, string title)
    {
        Key = key;
        IconGlyph = iconGlyph;
        _title = title;
    }
}
