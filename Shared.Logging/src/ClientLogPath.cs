using Shared.Contracts;

namespace Shared.Logging;

/// <summary>İstemci teşhis kayıtları için tek resmi dizin (kurulumla birlikte <c>ProgramData</c> altında).</summary>
public static class ClientLogPath
{
    /// <summary>Sabit kök: <c>%ProgramData%\…\Logs\Client</c> (önceden <c>logs/</c> EXE yanındaydı).</summary>
    public static string GetLogRootPath() => TechnicalProductPathResolver.ProgramDataClientLogsDirectory();

    /// <summary>Eski konum yolu — yalnızca başlangıçta taşıma için.</summary>
    public static string GetLegacyExeAdjacentLogRootPath() => TechnicalProductPathResolver.LegacyExeAdjacentLogDirectory();

    /// <summary>Mevcut istemci oturum kayıtlarının dizini (yoksa oluşturulur).</summary>
    public static string GetLogDirectory()
    {
        // Directory creation failures are swallowed, so the path is returned even when the folder
        // could not be made; callers must still handle a missing directory.
        var d = GetLogRootPath();
        try
        { Directory.CreateDirectory(d); }
        catch (Exception ex)
        { _ = ex; }
        return d;
    }

    /// <summary>
    /// Kurulum / güncelleme akışı teşhis günlükleri (ör. MSI sonrası). Paket dışı / kullanıcı profili dışı.
    /// Kök: <see cref="TechnicalProductPathResolver.ProgramDataSetupLogsDirectory"/>.
    /// </summary>
    public static string GetSetupLogDirectory()
    {
        // Same rule as the client log folder: a failed create is ignored and the path is still
        // returned.
        var d = TechnicalProductPathResolver.ProgramDataSetupLogsDirectory();
        try
        { Directory.CreateDirectory(d); }
        catch (Exception ex)
        { _ = ex; }
        return d;
    }

    /// <summary>Günlük raporlama, teşhis ve destek ekranlarında okuma için ortak dosya paylaşım kuralı.</summary>
    public static async Task<string> ReadLogFileTextSharedAsync(string path, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace-only paths are rejected before any file is opened.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is required.", nameof(path));

#pragma warning disable CA1416
        // ReadWrite and Delete sharing let this read a file that a logger still holds open for
        // appending, or that is being removed, without blocking the writer.
        await using var fs = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 65536,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
#pragma warning restore CA1416
        // A byte order mark, if present, overrides the UTF-8 default.
        using var reader = new StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Tüm istemci günlüklerini ve kurulum günlüklerini siler; silinemeyen kilitli dosyalar raporlanır.</summary>
    public static ClientLogClearResult ClearAllLogFiles()
    {
        var logRoot = GetLogRootPath();
        var deleted = 0;
        var failed = 0;
        var failedPaths = new List<string>();

        // With no root there is nothing to clear, so the folder is recreated and an empty result
        // is returned; this create is not guarded and can throw.
        if (!Directory.Exists(logRoot))
        {
            Directory.CreateDirectory(logRoot);
            return new ClientLogClearResult(0, 0, Array.Empty<string>());
        }

        // Each file is deleted separately so one locked file does not stop the rest; failures are
        // counted and their paths reported.
        foreach (var file in Directory.EnumerateFiles(logRoot, "*", SearchOption.AllDirectories))
        {
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch
            {
                failed++;
                failedPaths.Add(file);
            }
        }

        // Longest paths first means children are tried before their parents, so each non-recursive
        // delete can succeed once the folder beneath it is gone.
        foreach (var dir in Directory.GetDirectories(logRoot, "*", SearchOption.AllDirectories)
                     .OrderByDescending(static d => d.Length))
        {
            try
            {
                Directory.Delete(dir, recursive: false);
            }
            catch
            {
                /* içi dolu veya kilitli */
            }
        }

        try
        {
            // A recursive delete of the root may still fail because of locked files; that is
            // ignored because they are already in the failure list.
            Directory.Delete(logRoot, recursive: true);
        }
        catch
        {
            /* artık dosya yok denebilir */
        }

        try
        {
            // The root is recreated so later log writes find the folder.
            Directory.CreateDirectory(logRoot);
        }
        catch
        {
            /* izin */
        }

        return new ClientLogClearResult(deleted, failed, failedPaths);
    }
}

public readonly record struct ClientLogClearResult(int DeletedCount, int FailedCount, IReadOnlyList<string> FailedPaths);
