/*
 * Ends a restore run on the page and describes one restorable backup as the UI shows it.
 * StartRestore_Click does nothing unless the restore shell was entered. Otherwise it waits 1.6
 * seconds, clears the shell flag through RunRestoreUiAsync, then disposes and drops the restore
 * cancellation source. BackupEntry carries a backup's display text and its local path or remote
 * service details, such as endpoint, file id, expected size and hash, along with the backup set it
 * belongs to.
 */
using Emoji.Wpf;
using BackupClient.BackupEngine;
using BackupClient.Core.Sql;
using BackupClient.Core.Configuration;
using BackupClient.Core.Restore;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using BackupClient.Core.Services;
using Shared.Contracts.Models;
using Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using XamlAnimation = System.Windows.Media.Animation;

namespace BackupClient.UI.Views.Pages
{
    public partial class RestorePage : UserControl, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// The flag check means that a call made after the flag has been cleared returns at once,
        /// without delaying or disposing again.
        /// </summary>
        private async Task StartRestore_Click(bool keepDetailLine)
        {
            if (!_restoreShellEntered)
            {
                return;
            }

            // ConfigureAwait(false) lets the rest of the method resume off the UI context, so the
            // flag is reset through RunRestoreUiAsync instead of directly.
            await Task.Delay(1600).ConfigureAwait(false);
            await RunRestoreUiAsync(() =>
            {
                _restoreShellEntered = false;
            });
            // Any exception from Dispose is swallowed so cleanup cannot throw out of this method.
            // The field is set to null afterwards in every case, so no later code reaches a
            // disposed source.
            try
            {
                _restoreCancellationSource?.Dispose();
            }
            catch
            {
            }
            _restoreCancellationSource = null;
        }
    }

    public class BackupEntry
    {
        public string Key { get; set; } = string.Empty;
        public string BackupName { get; set; } = string.Empty;
        public string FriendlyBackupName { get; set; } = string.Empty;
        public string ContentKindTag { get; set; } = "unknown";
        /// <summary>
        /// The list is get-only and created with the entry, so it is never null; it can be filled
        /// in but not replaced.
        /// </summary>
        public List<string> AlternateServiceEndpoints { get; } = new();
        public string SourcePath { get; set; } = string.Empty;
        public string SourceFullPath { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
        public string BackupDate { get; set; } = string.Empty;
        public string Extension { get; set; } = string.Empty;
        public string BackupType { get; set; } = string.Empty;
        public DateTime BackupDateTime { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsRemote { get; set; }
        public string RemoteProvider { get; set; } = string.Empty;
        public string RemoteEndpoint { get; set; }
        public string RemoteFileId { get; set; }
        /// <summary>
        /// The value is nullable so an unknown size stays distinct from a zero-byte file.
        /// </summary>
        public long? ExpectedFileSize { get; set; }
        public long? RawFileSizeBytes { get; set; }
        public string ExpectedSha256 { get; set; }
        public string RemoteHash { get; set; }
        public string RemoteHashKind { get; set; }
        public bool VerifiedDuringDownload { get; set; }
        public string RemoteTransferMethod { get; set; } = "Modern";
        public string RemoteJobId { get; set; }
        /// <summary>"ScheduleConfig" for a scheduler configuration snapshot kept by the service.</summary>
        public string? RemoteType { get; set; }
        public string? RemoteSource { get; set; }
        public string RemotePath { get; set; }
        public string RemoteUsername { get; set; }
        public string RemotePassword { get; set; }
        public bool RemoteUseSsl { get; set; }

        public Guid? BackupSetId { get; set; }
        public string BackupSetName { get; set; } = string.Empty;
        public string BackupSetType { get; set; } = string.Empty;
        public int? JobFileCount { get; set; }
        /// <summary>True when the entry belongs to a known backup set, whose earlier links form its chain.</summary>
        public bool HasBackupSetHistory => BackupSetId is { } id && id != Guid.Empty;
    }
}
