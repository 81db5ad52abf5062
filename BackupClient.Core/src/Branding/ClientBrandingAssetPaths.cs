namespace BackupClient.Core.Branding;

/// <summary>
/// Kurulumla gelen varsayılan marka görsellerinin (SelbeNex logo / simge) disk yolları.
/// </summary>
public static class ClientBrandingAssetPaths
{
    /// <summary>Candidate PNG paths in probe order: the Assets folder first, then the install folder itself.</summary>
    public static IEnumerable<string> GetDefaultLogoImageProbePaths(string baseDirectory)
    {
        yield return Path.Combine(baseDirectory, "Assets", "SelbeNex.png");
        yield return Path.Combine(baseDirectory, "SelbeNex.png");
    }

    /// <summary>The first bundled ICO that exists on disk, or null.</summary>
    public static string? TryResolveBundledSelbenexIco(string baseDirectory)
    {
        foreach (var path in new[]
                 {
                     Path.Combine(baseDirectory, "Assets", "SelbeNex.ico"),
                     Path.Combine(baseDirectory, "SelbeNex.ico")
                 })
        {
            if (File.Exists(path))
                return path;
        }

        return null;
    }
}
