/*
 * Holds the data rows of the restore page: one line of restore history and one restorable file as
 * listed by the service. RestoreHistoryItem keeps its fields as plain strings. It derives
 * IsCompletedLocalSuccess from IsLocalSource and the free-text Status, and JsonIgnore keeps that
 * value out of serialized output. ServiceRestoreFileDto pairs a backed-up file's path, size, hash
 * and completion time with the job and backup set it came from.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using BackupClient.BackupEngine;
using BackupClient.Core.Configuration;
using BackupClient.Core.Restore;
using BackupClient.Core.Sql;
using BackupClient.Core.Services;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;
using Shared.Logging;
using Microsoft.Win32;
using Emoji.Wpf;
using XamlAnimation = System.Windows.Media.Animation;
using SystemIOPath = System.IO.Path;

namespace BackupClient.UI.Views.Pages
{
    public class RestoreHistoryItem
    {
        public string Time { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string BackupItemName { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public bool IsLocalSource { get; set; }

        /// <summary>Satır yalnızca tam başarılı yerel geri yüklemeyi temsil ediyor mu?</summary>
        [JsonIgnore]
        public bool IsCompletedLocalSuccess =>
            IsLocalSource && IsSuccessfulRestoreStatus(Status);

        /// <summary>
        /// Decides success from the status text alone. Null or blank gives false, and a status
        /// beginning with "Hata" gives false. Otherwise any of the listed words, matched
        /// case-insensitively anywhere in the text, counts, so "Restore completed" gives true.
        /// </summary>
        private static bool IsSuccessfulRestoreStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            // Trimming first means leading spaces cannot hide the "Hata" prefix, so "  Hata ..."
            // is still rejected.
            var s = status.Trim();
            // This check runs before the word search, so "Hata - completed 3 of 5" is rejected
            // even though it contains "completed".
            if (s.StartsWith("Hata", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Accented and ASCII spellings are both listed, so statuses written without Turkish
            // letters still match.
            return s.Contains("Başarı", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("Basari", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("Tamamlandı", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("Tamamlandi", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("success", StringComparison.OrdinalIgnoreCase)
                   || s.Contains("completed", StringComparison.OrdinalIgnoreCase);
        }
        public string Target { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    public class ServiceRestoreFileDto
    {
        public Guid FileId { get; set; }
        public Guid BackupJobId { get; set; }
        public string RelativePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public DateTime CompletedAt { get; set; }
        
        /// <summary>
        /// Backup set bilgileri
        /// </summary>
        public Guid BackupSetId { get; set; }
        public string BackupSetName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "Full" when the incoming data leaves it out.
        /// </summary>
        public string BackupSetType { get; set; } = "Full";
        public int JobFileCount { get; set; }
    }
}
