namespace BackupClient.Core.Services;

/// <summary>
/// Sürüm dizelerini anlamsal olarak karşılaştırır: baştaki <c>v</c> ve <c>+</c> sonrası yok sayılır,
/// eksik sayısal parça 0 sayılır, ön sürüm (<c>-beta</c>) aynı numaralı sürümden küçüktür.
/// </summary>
public static class SemanticVersionComparer
{
    /// <summary>Negative when a is older than b, 0 when equal, positive when newer; text parts that are not numbers count as 0.</summary>
    public static int Compare(string? a, string? b)
    {
        var (numsA, preA) = Parse(a);
        var (numsB, preB) = Parse(b);
        for (var i = 0; i < Math.Max(numsA.Count, numsB.Count); i++)
        {
            var x = i < numsA.Count ? numsA[i] : 0;
            var y = i < numsB.Count ? numsB[i] : 0;
            if (x != y)
                return Math.Sign(x.CompareTo(y));
        }

        if (preA.Length == 0 || preB.Length == 0)
            return preA.Length == preB.Length ? 0 : preA.Length == 0 ? 1 : -1;
        return ComparePreRelease(preA, preB);
    }

    private static (List<long> Numbers, string[] PreRelease) Parse(string? raw)
    {
        var t = (raw ?? string.Empty).Trim();
        if (t.Length > 0 && (t[0] == 'v' || t[0] == 'V'))
            t = t[1..];
        var plus = t.IndexOf('+');
        if (plus >= 0)
            t = t[..plus];
        var dash = t.IndexOf('-');
        var pre = dash >= 0 ? t[(dash + 1)..] : string.Empty;
        var core = dash >= 0 ? t[..dash] : t;
        var nums = new List<long>();
        foreach (var part in core.Split('.', StringSplitOptions.TrimEntries))
            nums.Add(long.TryParse(part, out var n) ? n : 0);
        return (nums, pre.Length == 0 ? Array.Empty<string>() : pre.Split('.'));
    }

    /// <summary>SemVer rule: numeric identifiers compare as numbers and sort before text; more identifiers win a tie.</summary>
    private static int ComparePreRelease(string[] a, string[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var aNum = long.TryParse(a[i], out var x);
            var bNum = long.TryParse(b[i], out var y);
            var c = aNum && bNum ? x.CompareTo(y)
                : aNum ? -1
                : bNum ? 1
                : string.Compare(a[i], b[i], StringComparison.OrdinalIgnoreCase);
            if (c != 0)
                return Math.Sign(c);
        }

        return a.Length.CompareTo(b.Length);
    }
}
