/*
 * Tests RSS and Atom feed refreshing through TorrentService, and the Internet Archive search
 * parser, URL builder and torrent download. They use no network: each test sets the inherited
 * Serve delegate, which the ServiceTest handler calls for every HTTP request the service makes. A
 * feed is refreshed by passing service.AddFeedItemAsync to Rss.RefreshAsync, and the tests then
 * check the counts in the result and the state left on the RssFeed.
 */
using System.Net;
using System.Text;
using VelleNix.Core;

namespace VelleNix.Tests;

public sealed class RssAndSearchTests : ServiceTest
{
    /// <summary>
    /// The channel title is what a refresh copies into feed.Title when the feed has none of its
    /// own, as asserted with "Новинки" below.
    /// </summary>
    private static string Rss(params string[] items)
        => "<rss version=\"2.0\"><channel><title>Новинки</title>" + string.Concat(items) + "</channel></rss>";

    /// <summary>
    /// The pubDate is a fixed GMT time, so the test can compare the parsed Published value with
    /// that instant converted to local time.
    /// </summary>
    private static string RssItem(string guid, string title, string url)
        => $"<item><guid>{guid}</guid><title>{title}</title><pubDate>Mon, 14 Dec 2026 10:00:00 GMT</pubDate>"
         + $"<enclosure url=\"{url}\" type=\"application/x-bittorrent\"/></item>";

    /// <summary>
    /// Any request whose path ends in ".torrent" gets the torrent bytes, and every other request
    /// gets the XML, so a feed's page links receive a feed body rather than a torrent.
    /// </summary>
    private void Answer(string xml, byte[]? torrent = null)
        => Serve = request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(request.RequestUri!.AbsolutePath.EndsWith(".torrent") ? torrent! : Encoding.UTF8.GetBytes(xml)),
        };

    [Fact]
    public async Task FirstRefreshPrimesAndLaterOnesAddNewMatchingItemsWithCategory()
    {
        var service = await StartAsync();
        service.Settings.DownloadDirectory = Downloads;
        var feed = new RssFeed { Url = "http://127.0.0.1/feed", AutoDownload = true, Filter = "album", Category = "Музыка" };
        service.Rss.Feeds.Add(feed);
        var old = RssItem("1", "Old Album", "http://127.0.0.1/old.torrent");
        Answer(Rss(old));

        // The first refresh only primes the feed: "Old Album" matches the filter, yet it counts as
        // neither new nor added and starts no job.
        var first = await service.Rss.RefreshAsync(feed, service.AddFeedItemAsync);
        Assert.Equal((0, 0, 0, "Новинки", true), (first.NewItems, first.Added, service.Jobs.Count, feed.Title, feed.Primed));
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), first.Items[0].Published);

        // Of the items, 1 was already seen, 2 matches "album" whatever its case, 3 does not match,
        // and the linkless item matches but has only a page link, which serves XML, so adding it
        // fails.
        Answer(Rss(old, RssItem("2", "New ALBUM", "http://127.0.0.1/new.torrent"), RssItem("3", "Film", "http://127.0.0.1/film.torrent"),
            "<item><title>Album without link</title><link>http://127.0.0.1/page</link></item>"), File.ReadAllBytes(Torrent("Album").Path));
        var second = await service.Rss.RefreshAsync(feed, service.AddFeedItemAsync);

        // That gives 3 new items (2, 3 and the page), 2 matches (New ALBUM and Album without link)
        // and 1 added.
        Assert.Equal((3, 2, 1), (second.NewItems, second.Matched, second.Added));
        // The job takes its name from the torrent's own name, "Album", not from the item title,
        // and its category from the feed.
        Assert.Equal(("Album", "Музыка", "http://127.0.0.1/new.torrent"), (service.Jobs.Single().Name, service.Jobs[0].Category, service.Jobs[0].Record.Source));
        // An item without a guid is remembered by its link.
        Assert.Equal(["1", "2", "3", "http://127.0.0.1/page"], feed.Seen);
        Assert.StartsWith("Album without link:", Assert.Single(second.Errors));
        Assert.Equal(second.Errors[0], feed.LastError);
        // A further refresh of the unchanged feed finds nothing new and adds no job.
        Assert.Equal((0, 0), ((await service.Rss.RefreshAsync(feed, service.AddFeedItemAsync)).NewItems, service.Jobs.Count - 1));
    }

    [Fact]
    public async Task AtomFeedWithoutAutoDownloadAddsNothingAndFeedsAreKept()
    {
        var service = await StartAsync();
        // Primed is set up front, so this first refresh may already add items, and the Title given
        // here is kept instead of the feed's "Atom".
        var feed = new RssFeed { Url = "http://127.0.0.1/atom", Title = "Своё имя", Primed = true };
        service.Rss.Feeds.Add(feed);
        // The entry has a page link and a magnet link; the assertion below shows the magnet one
        // chosen as the item's URL.
        Answer("<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Atom</title><entry><id>urn:1</id><title>Album</title>"
             + "<link href=\"http://127.0.0.1/page\"/><link href=\"magnet:?xt=urn:btih:CIQDAS2WKCSFRK5XHNRFBDW4FCO6XRIQ\"/></entry></feed>");

        var result = await service.Rss.RefreshAsync(feed, service.AddFeedItemAsync);

        // With no filter the entry matches, but AutoDownload is off, so nothing is added.
        Assert.Equal((1, 1, 0, "Своё имя"), (result.NewItems, result.Matched, result.Added, feed.Title));
        Assert.Equal(new RssItem("urn:1", "Album", "magnet:?xt=urn:btih:CIQDAS2WKCSFRK5XHNRFBDW4FCO6XRIQ", null), result.Items.Single());
        Assert.Empty(service.Jobs);
        await service.Rss.SaveAsync();
        // A second service on the same data directory loads the saved feed with its title and seen
        // ids.
        var loaded = (await StartAsync()).Rss.Feeds.Single();
        Assert.Equal(("http://127.0.0.1/atom", "Своё имя", "urn:1"), (loaded.Url, loaded.Title, loaded.Seen.Single()));
    }

    [Fact]
    public async Task FailedFetchOrParseIsReportedNotThrown()
    {
        var service = await StartAsync();
        // Nothing sets Serve here, so the default answer, 404 Not Found, is what the fetch gets.
        var feed = new RssFeed { Url = "http://127.0.0.1/missing" };

        var missing = await service.Rss.RefreshAsync(feed, service.AddFeedItemAsync);
        Assert.Equal(feed.LastError, Assert.Single(missing.Errors));
        Assert.NotEqual(default, feed.LastChecked);
        Answer("<html><body>not a feed</body></html>");
        // An HTML page is rejected as neither RSS nor Atom, and since no refresh has succeeded the
        // feed stays unprimed.
        Assert.Equal("Это не RSS- и не Atom-лента.", Assert.Single((await service.Rss.RefreshAsync(feed, service.AddFeedItemAsync)).Errors));
        Assert.False(feed.Primed);
    }

    [Fact]
    public void SearchResultsAndUrl()
    {
        // The identifier " id1 " is trimmed; id2 has no title and the next entry has no
        // identifier, and neither appears in the results; id3's non-numeric item_size gives a size
        // of 0.
        var found = InternetArchive.ParseSearch("""
            {"response":{"docs":[
              {"identifier":" id1 ","title":"Первый","item_size":2048,"mediatype":"movies","downloads":7,"date":"2020-01-02T00:00:00Z"},
              {"identifier":"id2"},{"title":"без идентификатора"},
              {"identifier":"id3","title":"Третий","item_size":"много"}]}}
            """);
        Assert.Equal(["id1", "id3"], found.Select(f => f.Identifier));
        Assert.Equal((2048L, 7L, "movies"), (found[0].Size, found[0].Downloads, found[0].MediaType));
        Assert.Equal(0, found[1].Size);
        // A response without docs gives an empty list rather than an error.
        Assert.Empty(InternetArchive.ParseSearch("""{"response":{}}"""));

        // The query is trimmed and its +, ( and ) are backslash-escaped inside title:(...) with a
        // format filter added, and the requested 500 rows come out as 100 in the URL.
        var url = InternetArchive.SearchUrl(" C++ (2) ", 500);
        Assert.Contains("q=" + Uri.EscapeDataString("title:(C\\+\\+ \\(2\\)) AND format:\"Archive BitTorrent\""), url);
        Assert.EndsWith("&rows=100&page=1&output=json", url);
        Assert.Equal("Пустой поисковый запрос.", Assert.Throws<ArgumentException>(() => InternetArchive.SearchUrl("  ")).Message);
    }

    [Fact]
    public async Task DownloadedSearchTorrentIsAddedAndHtmlIsRefused()
    {
        var service = await StartAsync();
        service.Settings.DownloadDirectory = Downloads;
        var torrent = File.ReadAllBytes(Torrent("Album").Path);
        var html = "<!DOCTYPE html><html></html>"u8.ToArray();
        // Only the archive path for identifier "id 1", escaped as id%201 in both segments, gets
        // the torrent; every other request gets an HTML page.
        Serve = request => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(request.RequestUri!.AbsolutePath == "/download/id%201/id%201_archive.torrent" ? torrent : html),
        };
        using var http = new HttpClient(new Handler(this));

        // The download returns a file path, which AddFileAsync turns into a job saved under the
        // configured download directory.
        var path = await InternetArchive.DownloadTorrentAsync(http, new ArchiveTorrent("id 1", "Альбом", 0, "", 0, null));
        Assert.Equal("Album", await service.AddFileAsync(path));
        Assert.Equal(Downloads, service.Jobs[0].SavePath);
        File.Delete(path);
        // For "other" the answer is HTML, which is refused with an InvalidOperationException
        // instead of being saved as a torrent.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => InternetArchive.DownloadTorrentAsync(http, new ArchiveTorrent("other", "", 0, "", 0, null)));
        Assert.Equal("У этого элемента Интернет-архива нет готового торрента — выберите другой.", refused.Message);
    }
}
