using System.Windows;
using BackupClient.UI.Views;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>Sunucuya bağlı dosya yedeği kümesi varken artımlı/tam seçimi (yalnızca manuel yedek başlatmada kullanılır).</summary>
public static class ManualBackupPromptHelper
{
    /// <summary>
    /// True only when a server backup set name matches, case-insensitively, a configured set of
    /// type Incremental; null or empty lists give false.
    /// </summary>
    public static bool ServerHasIncrementalFileBackupSet(ServerConnection server, ClientConfiguration config)
    {
        if (server.BackupSetNames == null || server.BackupSetNames.Count == 0)
            return false;
        var sets = config.BackupSets;
        if (sets == null)
            return false;
        return server.BackupSetNames.Any(name =>
        {
            // FirstOrDefault takes the first configured set with that name, so duplicate names
            // after the first are never checked.
            var set = sets.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
            return set != null && set.Type == BackupType.Incremental;
        });
    }

    /// <summary>UseIncrementalWhenPossible: mevcut davranış. ForceFullFromSource: önceki snapshot tabanı atlanır, tam yedek. Cancelled: işlem yok.</summary>
    public enum IncrementalPromptResult
    {
        UseIncrementalWhenPossible,
        ForceFullFromSource,
        Cancelled
    }

    /// <summary>Sunucuda dosya yedeği kümesi varken: Artımlı mı, tam mı, iptal mi.</summary>
    public static IncrementalPromptResult PromptIncrementalVsFullIfNeeded(ServerConnection server, ClientConfiguration config, UiLanguageService ui)
    {
        // Without a file backup set no dialog is shown and the caller proceeds as before.
        if (!ServerHasIncrementalFileBackupSet(server, config))
            return IncrementalPromptResult.UseIncrementalWhenPossible;

        // The dialog's Choice is returned after ShowDialog closes, so closing it without choosing
        // yields whatever Choice defaults to.
        var w = new ManualFileBackupModeWindow(ui);
        w.ShowDialog();
        return w.Choice;
    }
}
