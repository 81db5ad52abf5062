using System.Reflection;

namespace Shared.Logging;

/// <summary>Prefix a client session log line carries so support can tell which build wrote it.</summary>
public static class ClientSessionLogIdentity
{
    private static readonly Lazy<string> Tag = new(() =>
    {
        var asm = Assembly.GetEntryAssembly();
        var version = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? asm?.GetName().Version?.ToString()
                      ?? "0.0.0";
        // Source-link builds append "+<commit>"; the tag keeps the version part only.
        var plus = version.IndexOf('+');
        return $"[v{(plus > 0 ? version[..plus] : version)}]";
    });

    public static string VersionTag() => Tag.Value;
}
