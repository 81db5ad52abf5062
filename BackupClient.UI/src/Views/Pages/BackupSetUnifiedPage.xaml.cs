/*
 * Two plain settings shapes for one backup set, plus the code-behind for the page that edits them.
 * BackupPageConfig leaves the include filter and the move-after-FTP switch nullable, so "not
 * given" is kept apart from an empty value. BackupPageExportModel gives every field a concrete
 * default instead, such as an empty include list, false for the move switch and a subfolder name.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BackupClient.UI.ViewModels;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;

namespace BackupClient.UI.Views.Pages;

public class BackupPageConfig
{
    public string SetName { get; set; } = "Varsayılan Yedekleme";
    public List<string> Sources { get; set; } = new();
    public List<string> ExcludeExtensions { get; set; } = new();
    /// <summary>
    /// Null is kept distinct from an empty list here, while the export model always starts with an
    /// empty list.
    /// </summary>
    public List<string>? IncludeOnlyExtensions { get; set; }
    /// <summary>
    /// Nullable, unlike the export model's plain bool, which defaults to false.
    /// </summary>
    public bool? MoveSuccessfulSourcesToSentSubfolderAfterFtp { get; set; }
    public string? SentSubfolderName { get; set; }
    public SentSubfolderConflictMode SentSubfolderConflictMode { get; set; } = SentSubfolderConflictMode.Overwrite;
}

public sealed class BackupPageExportModel
{
    public string SetName { get; set; } = "Varsayılan Yedekleme";
    public List<BackupSourceConfig> Sources { get; set; } = new();
    public List<string> ExcludeExtensions { get; set; } = new();
    public List<string> IncludeOnlyExtensions { get; set; } = new();
    public bool MoveSuccessfulSourcesToSentSubfolderAfterFtp { get; set; }
    public string SentSubfolderName { get; set; } = "sent";
    public SentSubfolderConflictMode SentSubfolderConflictMode { get; set; } = SentSubfolderConflictMode.Overwrite;
}

public partial class BackupSetUnifiedPage : UserControl
{
    public BackupSetUnifiedPage()
    {
        InitializeComponent();
    }
}
