/*
 * Downloads an HTTP body into memory with a size ceiling, throwing InvalidDataException when the
 * ceiling is passed.
 */
using System.Net.Http;

namespace VelleNix.Core;

internal static class HttpFetch
{
    public static async Task<byte[]> GetBytesAsync(HttpClient http, Uri uri, int maxBytes, CancellationToken ct)
    {
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A declared Content-Length over the limit fails before any of the body is read.
        if (response.Content.Headers.ContentLength is { } declared && declared > maxBytes)
            throw new InvalidDataException($"Ответ больше {maxBytes / (1024 * 1024)} МБ.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        for (int read; (read = await stream.ReadAsync(chunk, ct)) > 0;)
        {
            // Checked for each chunk as well, because the header can be missing or wrong; the
            // buffer never grows past maxBytes.
            if (buffer.Length + read > maxBytes) throw new InvalidDataException($"Ответ больше {maxBytes / (1024 * 1024)} МБ.");
            await buffer.WriteAsync(chunk.AsMemory(0, read), ct);
        }
        return buffer.ToArray();
    }
}
