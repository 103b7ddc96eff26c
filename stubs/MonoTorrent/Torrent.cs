// Stand-in for the MonoTorrent package (no registry reachable here serves it): .torrent files,
// magnet links, info hashes, priorities and bitfields, with the members VelleNix calls.
using System.Security.Cryptography;

namespace MonoTorrent;

/// <summary>
/// This stub's enum has only four priorities, while MonoTorrent's Priority also has Lowest, Highest
/// and Immediate.
/// </summary>
public enum Priority
{
    DoNotDownload = 0,
    Low = 2,
    Normal = 4,
    High = 8,
}

public class TorrentException(string message, Exception? inner = null) : Exception(message, inner);

public interface ITorrentFile
{
    /// <summary>Path inside the torrent; for a single-file torrent, the file name.</summary>
    string Path { get; }
    long Length { get; }
}

internal sealed class TorrentFile(string path, long length, long offset, int pieceLength) : ITorrentFile
{
    public string Path { get; } = path;
    public long Length { get; } = length;
    internal long Offset { get; } = offset;
    internal int StartPieceIndex { get; } = (int)(offset / pieceLength);
    internal int EndPieceIndex { get; } = (int)((offset + Math.Max(0, length - 1)) / pieceLength);
}

public sealed class InfoHash(byte[] hash) : IEquatable<InfoHash>
{
    private readonly string hex = Convert.ToHexString(hash);
    public string ToHex() => hex;
    public bool Equals(InfoHash? other) => other is not null && other.hex == hex;
    public override bool Equals(object? obj) => Equals(obj as InfoHash);
    public override int GetHashCode() => hex.GetHashCode();
}

public sealed record InfoHashes(InfoHash? V1, InfoHash? V2);

public class ReadOnlyBitField(int length)
{
    private readonly bool[] bits = new bool[length];
    public int Length => bits.Length;
    public bool this[int index] => bits[index];
    internal int TrueCount => bits.Count(bit => bit);
    public bool AllTrue => TrueCount == Length;
    public double PercentComplete => Length == 0 ? 0 : 100.0 * TrueCount / Length;
    internal void Set(int index, bool value) => bits[index] = value;

    internal ReadOnlyBitField Slice(int from, int to)
    {
        // An empty file past the last piece gets an empty slice.
        var slice = new ReadOnlyBitField(Math.Max(0, Math.Min(to, Length - 1) - from + 1));
        for (var index = 0; index < slice.Length; index++) slice.Set(index, bits[from + index]);
        return slice;
    }
}

public sealed class Torrent
{
    private Torrent(string name, IList<ITorrentFile> files, int pieceLength, byte[] pieceHashes,
        DateTime creationDate, IList<IList<string>> announceUrls, InfoHashes infoHashes)
    {
        Name = name;
        Files = files;
        PieceLength = pieceLength;
        PieceHashes = pieceHashes;
        CreationDate = creationDate;
        AnnounceUrls = announceUrls;
        InfoHashes = infoHashes;
    }

    public string Name { get; }
    public IList<ITorrentFile> Files { get; }
    public long Size => Files.Sum(file => file.Length);
    internal int PieceLength { get; }
    internal int PieceCount => PieceHashes.Length / 20;
    internal byte[] PieceHashes { get; }
    public DateTime CreationDate { get; }
    internal IList<IList<string>> AnnounceUrls { get; }
    public InfoHashes InfoHashes { get; }

    public static async Task<Torrent> LoadAsync(string path) => Load(await File.ReadAllBytesAsync(path));

    public static Torrent Load(byte[] data)
    {
        try
        {
            if (data[0] != 'd') throw new FormatException();
            // The top level is walked here, so the info dictionary's own bytes can be hashed.
            int position = 1, infoStart = 0, infoEnd = 0;
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            while (data[position] != 'e')
            {
                var key = BEncode.Text(BEncode.Decode(data, ref position));
                var start = position;
                root[key] = BEncode.Decode(data, ref position);
                if (key == "info") (infoStart, infoEnd) = (start, position);
            }
            var info = (Dictionary<string, object>)root["info"];
            var name = BEncode.Text(info["name"]);
            var pieceLength = (int)(long)info["piece length"];
            var files = new List<ITorrentFile>();
            if (info.TryGetValue("files", out var list))
            {
                long offset = 0;
                foreach (Dictionary<string, object> entry in (List<object>)list)
                {
                    var length = (long)entry["length"];
                    var path = Path.Combine(((List<object>)entry["path"]).Select(BEncode.Text).ToArray());
                    files.Add(new TorrentFile(path, length, offset, pieceLength));
                    offset += length;
                }
            }
            else files.Add(new TorrentFile(name, (long)info["length"], 0, pieceLength));

            IList<IList<string>> announce = root.TryGetValue("announce-list", out var tiers)
                ? ((List<object>)tiers).Select(tier => (IList<string>)((List<object>)tier).Select(BEncode.Text).ToList()).ToList()
                : root.TryGetValue("announce", out var url) ? [[BEncode.Text(url)]] : [];
            var created = root.TryGetValue("creation date", out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds((long)seconds).UtcDateTime
                : default;
            var hash = new InfoHash(SHA1.HashData(data.AsSpan(infoStart, infoEnd - infoStart)));
            // This stub computes only the SHA-1 (v1) info hash and always leaves V2 null, while
            // MonoTorrent also loads BitTorrent v2 and hybrid torrents and reports their SHA-256
            // hash in V2.
            return new Torrent(name, files, pieceLength, (byte[])info["pieces"], created, announce, new InfoHashes(hash, null));
        }
        catch (Exception exception)
        {
            throw new TorrentException("Файл не является торрентом или повреждён.", exception);
        }
    }
}

public sealed class MagnetLink(InfoHashes infoHashes, string? name = null, IList<string>? announceUrls = null)
{
    public InfoHashes InfoHashes { get; } = infoHashes;
    public string? Name { get; } = name;
    public IList<string> AnnounceUrls { get; } = announceUrls ?? [];

    public static bool TryParse(string uri, out MagnetLink magnetLink)
    {
        magnetLink = null!;
        if (!uri.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase)) return false;
        InfoHash? v1 = null, v2 = null;
        string? name = null;
        var trackers = new List<string>();
        foreach (var part in uri[8..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
            switch (pair[0].ToLowerInvariant())
            {
                case "xt" when value.StartsWith("urn:btih:", StringComparison.OrdinalIgnoreCase):
                    var btih = value[9..];
                    var bytes = btih.Length == 40 ? FromHex(btih) : btih.Length == 32 ? FromBase32(btih) : null;
                    if (bytes is null) return false;
                    v1 = new InfoHash(bytes);
                    break;
                case "xt" when value.StartsWith("urn:btmh:1220", StringComparison.OrdinalIgnoreCase):
                    if (FromHex(value[13..]) is not { Length: 32 } sha256) return false;
                    v2 = new InfoHash(sha256);
                    break;
                case "dn":
                    name = value;
                    break;
                case "tr":
                    trackers.Add(value);
                    break;
            }
        }
        if (v1 is null && v2 is null) return false;
        magnetLink = new MagnetLink(new InfoHashes(v1, v2), name, trackers);
        return true;
    }

    private static byte[]? FromHex(string hex)
    {
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
    }

    private static byte[]? FromBase32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var result = new byte[20];
        int buffer = 0, bits = 0, index = 0;
        foreach (var c in text.ToUpperInvariant())
        {
            var value = alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits < 8) continue;
            bits -= 8;
            result[index++] = (byte)(buffer >> bits);
        }
        return result;
    }
}
