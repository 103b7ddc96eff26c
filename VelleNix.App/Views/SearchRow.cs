/*
 * Wraps an ArchiveTorrent as a search-result row, exposing its title and a one-line summary that
 * joins size, a localized media-type label, download count, publication date and identifier.
 */
namespace VelleNix.App.Views;

using VelleNix.Core;

public sealed class SearchRow
{
    public SearchRow(ArchiveTorrent item) => Item = item;

    public ArchiveTorrent Item { get; }

    public string Title => Item.Title;

    public string Meta
    {
        get
        {
            var parts = new[]
            {
                Item.Size > 0 ? DisplayFormat.Bytes(Item.Size) : "",
                MediaLabel(Item.MediaType),
                Item.Downloads > 0 ? $"скачиваний: {Item.Downloads}" : "",
                Item.Published?.ToString("dd.MM.yyyy") ?? "",
                Item.Identifier,
            };
            // Empty or null parts are dropped before joining, so no doubled separators appear;
            // e.g. size 0, media "texts", 0 downloads, no date and identifier "abc" give "тексты ·
            // abc".
            return string.Join(" · ", parts.Where(part => !string.IsNullOrEmpty(part)));
        }
    }

    /// <summary>
    /// Matching is case-insensitive, and an unknown media type is returned unchanged in its
    /// original casing.
    /// </summary>
    private static string MediaLabel(string media) => media.ToLowerInvariant() switch
    {
        "movies" => "видео",
        "audio" => "аудио",
        "texts" => "тексты",
        "software" => "софт",
        "image" => "изображения",
        "etree" => "концерты",
        "data" => "данные",
        "collection" => "коллекция",
        "" => "",
        _ => media
    };
}
