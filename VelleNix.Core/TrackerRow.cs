/*
 * Immutable record, compared by value, holding tracker text fields and one Active flag.
 */
namespace VelleNix.Core
{
    public sealed record TrackerRow(string Url, string StatusText, string Message, bool Active);
}
