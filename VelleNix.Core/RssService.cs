/*
 * Keeps the RSS subscriptions in memory as Feeds, read by LoadAsync and written whole by
 * SaveAsync. RefreshAsync downloads one feed with a byte cap and then parses it. Parse turns the
 * RSS 2.0 or Atom XML into an RssDocument, and Item picks each entry's key and torrent source. A
 * feed's Seen keys decide which entries are new, and adding them is left to the addAsync callback
 * the caller supplies.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace VelleNix.Core;

/// <summary>
/// RSS subscriptions, kept in the data directory as an RssState. A refresh fetches a feed (RSS 2.0
/// or Atom) and, with auto-download on, adds the new items whose title matches the feed's filter.
/// </summary>
public sealed class RssService(string path, HttpClient http)
{
    /// <summary>
    /// The byte limit passed to HttpFetch for a single feed: 8 MiB.
    /// </summary>
    private const int MaxFeedBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Atom elements live in this namespace, while RSS 2.0 elements are looked up by bare names.
    /// </summary>
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

    public List<RssFeed> Feeds { get; private set; } = [];

    public async Task LoadAsync()
    {
        // A missing file leaves the list empty, and a file holding JSON null also gives an empty
        // list; invalid JSON throws to the caller.
        if (File.Exists(path))
            Feeds = JsonSerializer.Deserialize<RssState>(await File.ReadAllTextAsync(path))?.Feeds ?? [];
    }

    public Task SaveAsync()
        => File.WriteAllTextAsync(path, JsonSerializer.Serialize(new RssState { Feeds = Feeds }, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// The first refresh of a feed only records its items as seen, so subscribing downloads no
    /// backlog. Failures go into Errors and the feed's LastError; nothing is thrown.
    /// </summary>
    public async Task<RssRefreshResult> RefreshAsync(RssFeed feed, Func<RssItem, RssFeed, Task> addAsync)
    {
        // Set before the fetch, so a failed fetch still counts as a check.
        feed.LastChecked = DateTime.Now;
        RssDocument document;
        // Bad URLs, network errors and XML or format errors from Parse all land in the same catch
        // below.
        try { document = Parse(await HttpFetch.GetBytesAsync(http, new Uri(feed.Url), MaxFeedBytes, CancellationToken.None)); }
        catch (Exception exception)
        {
            feed.LastError = exception.Message;
            // Primed and Seen stay unchanged on failure, so the next successful refresh compares
            // against the old keys.
            return new RssRefreshResult(0, 0, 0, [], [exception.Message]);
        }
        // The feed's title is filled in only while empty, so a title set earlier is kept.
        if (feed.Title.Length == 0) feed.Title = document.Title;
        // For example, a new feed with 20 entries yields no fresh items and records 20 keys; if
        // the next refresh finds 2 unknown keys, those 2 are fresh.
        var fresh = feed.Primed ? document.Items.Where(item => !feed.Seen.Contains(item.Key)).ToList() : [];
        // An empty Filter matches every title, because Contains("") is always true.
        var matched = fresh.Where(item => item.Title.Contains(feed.Filter, StringComparison.OrdinalIgnoreCase)).ToList();
        var errors = new List<string>();
        var added = 0;
        if (feed.AutoDownload)
            foreach (var item in matched)
            {
                try
                {
                    if (item.Source.Length == 0) throw new InvalidDataException("в записи нет ссылки на торрент.");
                    await addAsync(item, feed);
                    added++;
                }
                catch (Exception exception) { errors.Add($"{item.Title}: {exception.Message}"); }
            }
        // Seen is replaced, not merged: a key that drops out of the feed and later returns counts
        // as fresh again. Entries whose add failed are still marked seen and are not retried.
        feed.Primed = true;
        feed.Seen = document.Items.Select(item => item.Key).ToList();
        feed.LastError = errors.FirstOrDefault() ?? "";
        return new RssRefreshResult(fresh.Count, matched.Count, added, document.Items, errors);
    }

    internal static RssDocument Parse(byte[] data)
    {
        var root = XDocument.Load(new MemoryStream(data)).Root!;
        // In Atom, a link with no rel or rel="alternate" becomes the entry's link, rel="enclosure"
        // links become enclosures, and every href is a candidate torrent link; published falls
        // back to updated.
        if (root.Name == Atom + "feed")
            return new RssDocument((string?)root.Element(Atom + "title") ?? "", root.Elements(Atom + "entry").Select(entry =>
            {
                var links = entry.Elements(Atom + "link").ToList();
                return Item((string?)entry.Element(Atom + "id"),
                    (string?)links.FirstOrDefault(l => (string?)l.Attribute("rel") is null or "alternate")?.Attribute("href"),
                    (string?)entry.Element(Atom + "title"),
                    (string?)entry.Element(Atom + "published") ?? (string?)entry.Element(Atom + "updated"),
                    links.Where(l => (string?)l.Attribute("rel") == "enclosure").Select(l => ((string?)l.Attribute("href"), (string?)l.Attribute("type"))),
                    links.Select(l => (string?)l.Attribute("href")));
            }).ToList());
        var channel = root.Element("channel") ?? throw new InvalidDataException("Это не RSS- и не Atom-лента.");
        return new RssDocument((string?)channel.Element("title") ?? "", channel.Elements("item").Select(item =>
        {
            var link = (string?)item.Element("link");
            return Item((string?)item.Element("guid"), link, (string?)item.Element("title"), (string?)item.Element("pubDate"),
                item.Elements("enclosure").Select(e => ((string?)e.Attribute("url"), (string?)e.Attribute("type"))),
                [link]);
        }).ToList());
    }

    /// <summary>Source: the torrent enclosure, else a magnet or .torrent link; Key: the guid or id, else the link.</summary>
    private static RssItem Item(string? id, string? link, string? title, string? published,
        IEnumerable<(string? Url, string? Type)> enclosures, IEnumerable<string?> links)
    {
        // When no enclosure qualifies, FirstOrDefault yields a default tuple whose Url is null, so
        // the search moves on to the links; with neither, the source is empty.
        var source = enclosures.FirstOrDefault(e => e.Type == "application/x-bittorrent" || IsTorrentLink(e.Url)).Url
            ?? links.FirstOrDefault(IsTorrentLink) ?? "";
        return new RssItem((id ?? link ?? "").Trim(), (title ?? "").Trim(), source.Trim(),
            DateTimeOffset.TryParse(published, CultureInfo.InvariantCulture, out var date) ? date.LocalDateTime : null);
    }

    /// <summary>
    /// The query string is cut off before the extension test, so "…/a.torrent?key=1" counts as a
    /// torrent link.
    /// </summary>
    private static bool IsTorrentLink(string? url)
        => url is not null && (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase)
            || url.Split('?')[0].EndsWith(".torrent", StringComparison.OrdinalIgnoreCase));
}
