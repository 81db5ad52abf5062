/*
 * Writes SQL batches as frames (a prefix line with the batch's character count and the SHA-256 hex
 * of its UTF-8 bytes, then the text, then a GO line) and parses such a script back into batches.
 * ParseBatches requires the Header line first, which WriteBatch does not emit, so a writer must
 * put it before the first frame. Both directions run ValidateBatch, whose tokenizer skips
 * comments, quoted strings and bracketed names.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupClient.SqlBackup;

/// <summary>Length- and hash-framed SQL script export format.</summary>
public static class SqlScriptExportFormat
{
    public const string Header = "-- JalriDex SQL export v1";
    private const string FramePrefix = "-- JALRIDEX-BATCH ";

    public static void WriteBatch(TextWriter writer, string batch)
    {
        ValidateBatch(batch);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(batch)));
        // Length counts UTF-16 chars to match ReadBlock when parsing, while the hash covers UTF-8
        // bytes; for "SELECT 1" the line ends in " 8 " and 64 hex digits.
        writer.WriteLine(FramePrefix + batch.Length.ToString(CultureInfo.InvariantCulture) + " " + hash);
        writer.Write(batch);
        // The newline ends the batch even when the batch text has none, so the parser can expect
        // exactly length chars, then '\n', then a line reading GO.
        writer.Write("\nGO\n");
    }
    public static IReadOnlyList<string> ParseBatches(string script)
    {
        using StringReader reader = new(script);
        if ((reader.ReadLine()?.TrimStart('\uFEFF')) != Header) throw new InvalidDataException("Bu SQL dosyası güvenli JalriDex dışa aktarma biçiminde değil. Eski/genel SQL scriptlerini SSMS ile inceleyerek geri yükleyin veya .bak kullanın.");
        List<string> batches = [];
        // Blank lines between frames are ignored; any other line must be a frame prefix.
        for (string? line=reader.ReadLine();line!=null;)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                string[] parts = line.StartsWith(FramePrefix, StringComparison.Ordinal) ? line[FramePrefix.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries) : [];
                // The count must be plain digits, above zero and at most 128 MiB of chars, which
                // caps the buffer allocated next.
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int length) || length <= 0 || length > 128 * 1024 * 1024) throw new InvalidDataException("SQL script bölüm bilgisi geçersiz.");
                char[] buffer = new char[length];
                if (reader.ReadBlock(buffer, 0, length) != length || reader.Read() != '\n' || reader.ReadLine() != "GO") throw new InvalidDataException("SQL script eksik veya bölüm sınırı bozuk.");
                string batch = new(buffer);
                // The hex comparison ignores case; a mismatch means the text changed after it was
                // written.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(batch))), parts[1], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("SQL script bütünlük doğrulaması başarısız.");
                ValidateBatch(batch);
                batches.Add(batch);
            }
            line=reader.ReadLine();
        }
        return batches.Count==0 ? throw new InvalidDataException("SQL script boş.") : batches;
    }
    /// <summary>Rejects empty batches and batches that switch to, create, alter or drop a database.</summary>
    public static void ValidateBatch(string batch)
    {
        if (string.IsNullOrWhiteSpace(batch))
            throw new InvalidDataException("Boş SQL script bölümü.");
        string? previous=null;
        foreach (string keyword in ReadKeywords(batch))
        {
            // previous holds the preceding word, so CREATE DATABASE is caught even with a comment
            // between them, since comments yield no token.
            if (keyword == "USE" || (keyword == "DATABASE" && previous is "CREATE" or "ALTER" or "DROP"))
                throw new InvalidDataException("SQL dışa aktarımı hedef veritabanını değiştiren USE/CREATE/ALTER/DROP DATABASE komutu içeriyor. .bak yedeğini kullanın.");
            previous=keyword;
        }
    }
    private static IEnumerable<string> ReadKeywords(string sql)
    {
        for(int i=0;i<sql.Length;)
        {
            // Line comments run to the newline and yield nothing.
            if(i+1<sql.Length && sql[i]=='-'&&sql[i+1]=='-') { i+=2; while(i<sql.Length&&sql[i]!='\n')i++; continue; }
            if(i+1<sql.Length && sql[i]=='/'&&sql[i+1]=='*')
            { int depth=1; i+=2; while(i<sql.Length&&depth>0){ if(i+1<sql.Length&&sql[i]=='/'&&sql[i+1]=='*'){depth++;i+=2;} else if(i+1<sql.Length&&sql[i]=='*'&&sql[i+1]=='/'){depth--;i+=2;} else i++; } if(depth!=0) throw new InvalidDataException("SQL yorum sonu eksik."); continue; }
            // Strings and quoted or bracketed names yield an empty token, hiding their text from
            // the keyword check; a doubled closing delimiter, as in 'it''s', stays inside.
            if(sql[i] is '\'' or '"' or '[')
            {
                char end = sql[i]=='[' ? ']' : sql[i]; i++; bool closed=false;
                while(i<sql.Length)
                {
                    if(sql[i++]==end)
                    {
                        if(i<sql.Length&&sql[i]==end)
                            i++; // escaped/doubled delimiter stays inside the literal/identifier
                        else
                        {
                            closed=true;
                            break;
                        }
                    }
                }
                if(!closed) throw new InvalidDataException("SQL metin/isim sınırı eksik.");
                yield return "";
                continue;
            }
            if(char.IsLetter(sql[i])||sql[i]=='_')
            {
                // Words are uppercased so use and Use match USE.
                int s=i++; while(i<sql.Length&&(char.IsLetterOrDigit(sql[i])||sql[i] is '_' or '@' or '#' or '$')) i++; yield return sql[s..i].ToUpperInvariant(); continue;
            }
            i++;
        }
    }
}
