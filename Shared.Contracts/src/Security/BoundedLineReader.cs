using System.Text;

namespace Shared.Contracts.Security;

/// <summary>
/// Reads one newline-terminated line from a protocol stream with an upper length, so a peer that
/// never sends a newline cannot make the reader buffer without end.
/// </summary>
public static class BoundedLineReader
{
    /// <summary>
    /// Returns the line without its "\n" (and a "\r" before it), or null at end of stream with
    /// nothing read. A line longer than <paramref name="maxChars"/> throws.
    /// </summary>
    public static async Task<string?> ReadAsync(TextReader reader, int maxChars, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new char[1];
        while (true)
        {
            var read = await reader.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0)
                return sb.Length == 0 ? null : sb.ToString();

            if (one[0] == '\n')
            {
                if (sb.Length > 0 && sb[^1] == '\r')
                    sb.Length--;
                return sb.ToString();
            }

            if (sb.Length >= maxChars)
                throw new InvalidDataException("Yanıt satırı izin verilen uzunluğu aşıyor.");
            sb.Append(one[0]);
        }
    }
}
