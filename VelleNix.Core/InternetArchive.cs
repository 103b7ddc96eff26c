/*
 * Searches archive.org for items with a BitTorrent file and downloads a chosen item's torrent.
 * SearchUrl builds the advanced-search query and ParseSearch turns its JSON into ArchiveTorrent
 * records. DownloadTorrentAsync fetches TorrentUrl through HttpFetch with a 32 MiB cap, checks the
 * first byte and saves the data to a temp file.
 */
namespace VelleNix.Core;

public static class InternetArchive
{
    public const int DefaultRows = 30;
    public const string Source = "archive.org";
    private const int MaxTorrentBytes = 32 * 1024 * 1024;

    /// <summary>
    /// The query is escaped twice: first for the search syntax by EscapeQuery, then for the URL.
    /// The results are sorted by download count, and rows is clamped to the range 1 to 100.
    /// </summary>
    public static string SearchUrl(string query, int rows = DefaultRows)
    {
        if (string.IsNullOrWhiteSpace(query)) throw new ArgumentException("Пустой поисковый запрос.");
        rows = Math.Clamp(rows, 1, 100);
        var q = "title:(" + EscapeQuery(query) + ") AND format:\"Archive BitTorrent\"";
        return "https://archive.org/advancedsearch.php?q=" + Uri.EscapeDataString(q)
             + "&fl%5B%5D=identifier&fl%5B%5D=title&fl%5B%5D=item_size&fl%5B%5D=mediatype"
             + "&fl%5B%5D=downloads&fl%5B%5D=date&sort%5B%5D=downloads+desc&rows="
             + rows + "&page=1&output=json";
    }

    /// <summary>
    /// Returns an empty list when "response.docs" is missing or is not an array. Invalid JSON still
    /// throws from JsonDocument.Parse.
    /// </summary>
    public static IReadOnlyList<ArchiveTorrent> ParseSearch(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("response", out var response)
            || !response.TryGetProperty("docs", out var docs) || docs.ValueKind != System.Text.Json.JsonValueKind.Array)
            return [];
        var items = new List<ArchiveTorrent>();
        foreach (var doc in docs.EnumerateArray())
        {
            var id = String(doc, "identifier");
            var title = String(doc, "title");
            // Entries without an identifier or title are skipped rather than failing the whole
            // result.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title)) continue;
            items.Add(new ArchiveTorrent(id.Trim(), title.Trim(), Long(doc, "item_size"),
                String(doc, "mediatype"), Long(doc, "downloads"), Date(String(doc, "date"))));
        }
        return items;
    }

    /// <summary>Ссылка</summary>
    public static string TorrentUrl(string identifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identifier);
        var escaped = Uri.EscapeDataString(identifier);
        // The identifier is URL-escaped, and the same escaped text is used for both the folder
        // segment and the file name.
        return $"https://archive.org/download/{escaped}/{escaped}_archive.torrent";
    }

    public static string EscapeQuery(string query)
    {
        var sb = new System.Text.StringBuilder(query.Trim().Length + 8);
        var trimmed = query.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // Puts a backslash before each search-syntax special character, so "a:b" becomes
            // "a\:b".
            if ("+-&|!(){}[]^\"~*?:\\/".Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static bool LooksLikeTorrent(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            // Skips leading tab, LF, CR and space. The first other byte must be 'd', which opens a
            // bencoded dictionary. Empty or all-whitespace input gives false.
            if (b is 9 or 10 or 13 or 32) continue;
            return b == (byte)'d';
        }
        return false;
    }

    public static async Task<string> DownloadTorrentAsync(HttpClient http, ArchiveTorrent item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(item);
        var data = await HttpFetch.GetBytesAsync(http, new Uri(TorrentUrl(item.Identifier)), MaxTorrentBytes, ct);
        if (!LooksLikeTorrent(data))
            throw new InvalidOperationException("У этого элемента Интернет-архива нет готового торрента — выберите другой.");
        var directory = Path.Combine(Path.GetTempPath(), "VelleNix");
        Directory.CreateDirectory(directory);
        // A new GUID in each file name keeps repeated downloads from overwriting each other. The
        // caller receives the path and decides what to do with the file.
        var path = Path.Combine(directory, "search-" + Guid.NewGuid().ToString("N") + ".torrent");
        await File.WriteAllBytesAsync(path, data, ct);
        return path;
    }

    /// <summary>
    /// A value that is not a string, such as an array or a number, is returned as its JSON text.
    /// </summary>
    private static string String(System.Text.Json.JsonElement element, string name)
        => element.TryGetProperty(name, out var v)
            ? v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : v.ToString()
            : "";

    /// <summary>
    /// A missing value, a non-number, or a number that does not fit in a long yields 0.
    /// </summary>
    private static long Long(System.Text.Json.JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
           && v.TryGetInt64(out var n) ? n : 0;

    private static DateTime? Date(string text)
        => DateTimeOffset.TryParse(text, out var d) ? d.LocalDateTime : null;
}
