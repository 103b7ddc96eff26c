/*
 * Stores an RSS feed subscription with its filter, category and check status; RssState wraps the
 * list of feeds.
 */
namespace VelleNix.Core;

/// <summary>Лента</summary>
public sealed class RssFeed
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool AutoDownload { get; set; }
    public string Filter { get; set; } = "";
    public string Category { get; set; } = "";
    public string LastError { get; set; } = "";
    public DateTime LastChecked { get; set; }
    /// <summary>
    /// Entries already handled for this feed.
    /// </summary>
    public List<string> Seen { get; set; } = [];
    public bool Primed { get; set; }

    public RssFeed Clone()
    {
        var copy = (RssFeed)MemberwiseClone();
        // The Seen list is copied, so adding to the clone's list leaves this feed's list
        // unchanged.
        copy.Seen = Seen.ToList();
        return copy;
    }
}

/// <summary>DTO ленты</summary>
public sealed class RssState
{
    public List<RssFeed> Feeds { get; set; } = [];
}
