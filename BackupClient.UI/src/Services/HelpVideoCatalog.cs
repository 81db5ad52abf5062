/*
 * Maps UI routes to help guides loaded once from an embedded JSON catalog. It also builds each
 * guide's localized video path as id.lang.mp4 under the app's Assets/HelpVideos folder.
 */
using System.Reflection;
using System.Text.Json;

namespace BackupClient.UI.Services;

public sealed record HelpGuide(
    string Id,
    Dictionary<string, string> Titles,
    Dictionary<string, HelpGuideStep[]> Steps);

public static class HelpVideoCatalog
{
    /// <summary>
    /// Built on first access. A missing resource throws, and a JSON null yields an empty list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<HelpGuide>> Catalog = new(() =>
    {
        using var s = typeof(HelpVideoCatalog).Assembly
            .GetManifestResourceStream("BackupClient.UI.Assets.HelpVideos.catalog.json")
            ?? throw new InvalidOperationException("Help catalog resource missing.");
        return JsonSerializer.Deserialize<HelpGuide[]>(s,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? Array.Empty<HelpGuide>();
    });

    public static string DirectoryPath =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "HelpVideos");

    public static IReadOnlyList<HelpGuide> All => Catalog.Value;

    /// <summary>
    /// Only the primary subtag counts: "tr-TR" and "TR_tr" give "tr", while null or any other
    /// language gives "en".
    /// </summary>
    public static string Language(string? code) =>
        code?.Split(['-', '_'])[0].ToLowerInvariant() == "tr" ? "tr" : "en";

    public static bool IsSupported(string? code) =>
        code?.Split(['-', '_'])[0].ToLowerInvariant() is "tr" or "en";

    public static HelpGuide Get(string route)
    {
        // Several routes share one topic. An unmapped route is tried as an Id itself, and if no
        // guide has that Id the "help" guide is used, which Single requires to exist exactly once.
        var topic = route.ToLowerInvariant() switch
        {
            "backup" or "filebackup" or "outlookbackup" => "sources",
            "servers" => "targets",
            "sqldbactivity" or "sqlbackup" or "sqlmirrorreports" => "sql",
            "fileshares" => "shares",
            "linkedbackups" => "linked",
            _ => route.ToLowerInvariant(),
        };
        return All.FirstOrDefault(x => x.Id == topic) ?? All.Single(x => x.Id == "help");
    }

    public static string VideoPath(HelpGuide guide, string language)
    {
        // Contains uses record equality, whose dictionary members compare by reference, so the
        // guide must be an instance taken from All or Get.
        if (!All.Contains(guide)) throw new ArgumentException("Unknown guide", nameof(guide));
        return Path.Combine(DirectoryPath, $"{guide.Id}.{Language(language)}.mp4");
    }
}
