using System.Text.RegularExpressions;

namespace Shared.Contracts.Branding;

/// <summary>
/// Canonical <c>BrandingPackageId</c> form shared by Control Center, installer registry write, and client <c>brand.json</c> seed (step-170).
/// Installer package folders under <c>installer/Branding/{Id}</c> must use the same canonical id (client MSI launch seed source + RemindLater/identity override read path).
/// Allowed ASCII: <c>[a-z0-9][a-z0-9-_]{1,119}</c> — lowercase, path-safe, not <c>default</c> for non-default paths.
/// </summary>
public static class BrandingPackageIdCanonical
{
    /// <summary>
    /// Minimum length is 2 characters and maximum 120: one leading character plus 1 to 119 more.
    /// </summary>
    public const string AllowedPattern = @"^[a-z0-9][a-z0-9-_]{1,119}$";

    /// <summary>
    /// Trims and ignores case, and null counts as an empty string, so " Default " is also reserved.
    /// </summary>
    public static bool IsReservedDefault(string id)
        => string.Equals((id ?? "").Trim(), "default", StringComparison.OrdinalIgnoreCase);

    /// <summary>When false, <paramref name="rejectReason"/> is one of stable codes (see installer-private/docs client-branding-overrides §8).</summary>
    /// <remarks>
    /// Stable <paramref name="rejectReason"/> codes (return false):
    /// <list type="bullet">
    /// <item><description><c>empty</c> — input null, empty, or whitespace only</description></item>
    /// <item><description><c>default</c> — reserved root package <c>default</c> (non-installer CC path)</description></item>
    /// <item><description><c>syntax</c> — fails <see cref="AllowedPattern"/> after lowercase (e.g. uppercase ASCII)</description></item>
    /// </list>
    /// </remarks>
    public static bool TryCanonicalize(string? raw, out string canonical, out string? rejectReason)
    {
        canonical = "";
        rejectReason = null;
        // Surrounding whitespace is dropped before the checks; inner whitespace then fails the
        // syntax check.
        var t = (raw ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            rejectReason = "empty";
            return false;
        }

        // Lowercasing happens first, so "MyPkg" canonicalizes to "mypkg" and the regex only has to
        // accept lowercase.
        var low = t.ToLowerInvariant();
        if (IsReservedDefault(low))
        {
            rejectReason = "default";
            return false;
        }

        if (!AllowedRegex.IsMatch(low))
        {
            rejectReason = "syntax";
            return false;
        }

        // canonical stays empty on every false return.
        canonical = low;
        return true;
    }

    /// <summary>
    /// Must be declared after AllowedPattern; it is built once and reused.
    /// </summary>
    private static readonly Regex AllowedRegex = new(
        AllowedPattern,
        RegexOptions.Compiled);
}
