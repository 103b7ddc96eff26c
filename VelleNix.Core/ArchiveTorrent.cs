/*
 * One search hit from archive.org, built by InternetArchive.ParseSearch.
 */
namespace VelleNix.Core;

public sealed record ArchiveTorrent(string Identifier, string Title, long Size, string MediaType, long Downloads, DateTime? Published);
