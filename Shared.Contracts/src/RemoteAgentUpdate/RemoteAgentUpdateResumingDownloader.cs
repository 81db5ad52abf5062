/*
 * Downloads over HTTPS into destination plus ".part". If an earlier .part exists, it asks for the
 * rest with a Range header starting at that file's length, then moves the finished file over the
 * destination. A resume answered with 200 or 416 deletes the .part and loops to try again from
 * zero; after that reset the offset is zero, so those two branches no longer apply. Any other
 * failing status throws through EnsureSuccessStatusCode, and network exceptions propagate out of
 * the loop. Returns true only when the file was completed by appending a 206 response.
 */
using System.Net.Http;
using Shared.Contracts.Security;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>HTTP Range ile yarım <c>.part</c> dosyasına devam et; ağ kesintisinde kuyruk boyunca yeniden dene.</summary>
public static class RemoteAgentUpdateResumingDownloader
{
    public static async Task<bool> DownloadAsync(
        HttpClient http,
        string url,
        string destinationPath,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        TransportSecurity.RequireHttps(url);
        var usedResume = false;
        var partPath = destinationPath + ".part";
        // The .part file sits beside the destination, so that directory must exist before the
        // .part is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);

        var offset = 0L;
        // Example: a 3,000,000-byte .part left from an earlier run makes the first request send
        // "Range: bytes=3000000-".
        if (File.Exists(partPath))
            offset = new FileInfo(partPath).Length;

        for (var attempt = 0; attempt < 4; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0)
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);

            using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // The server ignored the range and sent the whole body; appending it would duplicate
            // bytes, so the partial file is thrown away.
            if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                log?.Invoke("ResumeDownloadUsed=false Sunucu Range yerine tam gövde döndü; .part sıfırlanıyor.");
                try { File.Delete(partPath); } catch { }
                offset = 0;
                continue;
            }

            if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                log?.Invoke("ResumeDownloadUsed=false 416 Range uygunsuz; .part sıfırlanıyor.");
                try { File.Delete(partPath); } catch { }
                offset = 0;
                continue;
            }

            if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent)
            {
                usedResume = true;
                log?.Invoke("ResumeDownloadUsed=true");
            }
            else
            {
                // With offset 0 a plain 200 passes here; with offset above 0, any other success
                // code is logged and written from scratch.
                response.EnsureSuccessStatusCode();
                if (offset > 0)
                    log?.Invoke("ResumeDownloadUsed=false" + $" Beklenmeyen kod: {(int)response.StatusCode}");
            }

            await using var httpStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // Only a 206 appends to the existing .part; every other accepted response truncates it
            // through FileMode.Create.
            var fileMode = offset > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent
                ? FileMode.Open
                : FileMode.Create;
            await using var fs = new FileStream(partPath, fileMode, FileAccess.Write, FileShare.Read);
            if (fileMode == FileMode.Open)
                fs.Seek(0, SeekOrigin.End);

            var buffer = new byte[65536];
            int read;
            while ((read = await httpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
                await fs.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

            await fs.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The stream is closed explicitly so its handle is released before File.Move renames
            // the .part.
            await fs.DisposeAsync().ConfigureAwait(false);
            // An existing destination is deleted first, since File.Move with two arguments does
            // not overwrite.
            if (File.Exists(destinationPath))
                File.Delete(destinationPath);
            File.Move(partPath, destinationPath);
            return usedResume;
        }

        throw new IOException("İndirme Range/OK yeniden denemeleri sonrası tamamlanamadı.");
    }
}
