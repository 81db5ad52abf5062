using System;

namespace BackupClient.BackupEngine.Providers;

/// <summary>
/// Bir bulut hedefindeki bir dosyanın meta verisi (adı, boyutu, hash'i vb.).
/// </summary>
public sealed record CloudRestoreFile(
    string Id,
    string Name,
    long Size,
    DateTime ModifiedUtc,
    // Dosyanın hash değeri — yoksa null.
    string? Hash = null,
    // Hash türü — yoksa null.
    string? HashKind = null);
