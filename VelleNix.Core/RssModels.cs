/*
 * Immutable records holding feed entries, a titled feed document, and a refresh's counts, items
 * and errors.
 */
namespace VelleNix.Core;

public sealed record RssItem(string Key, string Title, string Source, DateTime? Published);

public sealed record RssDocument(string Title, IReadOnlyList<RssItem> Items);

public sealed record RssRefreshResult(int NewItems, int Matched, int Added, IReadOnlyList<RssItem> Items, IReadOnlyList<string> Errors);
