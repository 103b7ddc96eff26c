/*
 * Immutable record, compared by value, holding one peer's fields as plain strings.
 */
namespace VelleNix.Core
{
    public sealed record PeerRow(string Address, string Client, string Direction, string DownloadText, string UploadText, string HaveText);
}
