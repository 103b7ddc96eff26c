using System.Security.Cryptography;
using System.Text;

namespace VelleNix.Tests;

/// <summary>Writes bencoded .torrent files, and the data they describe, for the tests.</summary>
internal static class TestTorrent
{
    public const int PieceLength = 16384;

    /// <summary>
    /// Writes name.torrent into folder and returns its path with the info hash (hex). With more
    /// than one file the torrent is a multi-file one, its files in a folder named after it.
    /// </summary>
    public static (string Path, string Hash) Write(string folder, string name, params (string Path, byte[] Data)[] files)
    {
        var all = files.SelectMany(f => f.Data).ToArray();
        var pieces = all.Chunk(PieceLength).SelectMany(SHA1.HashData).ToArray();
        var info = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["name"] = name,
            ["piece length"] = (long)PieceLength,
            ["pieces"] = pieces,
        };
        if (files.Length == 1) info["length"] = (long)files[0].Data.Length;
        else info["files"] = files.Select(f => (object)new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["length"] = (long)f.Data.Length,
            ["path"] = f.Path.Split('/').Cast<object>().ToList(),
        }).ToList();
        var infoBytes = Encode(info);
        var root = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["announce"] = "http://127.0.0.1:1/announce",
            ["creation date"] = 1_700_000_000L,
            ["info"] = info,
        };
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, name + ".torrent");
        File.WriteAllBytes(path, Encode(root));
        return (path, Convert.ToHexString(SHA1.HashData(infoBytes)));
    }

    /// <summary>Writes the files' data where a torrent saved into saveFolder keeps them.</summary>
    public static void WriteData(string saveFolder, string name, params (string Path, byte[] Data)[] files)
    {
        var folder = files.Length == 1 ? saveFolder : System.IO.Path.Combine(saveFolder, name);
        foreach (var (relative, data) in files)
        {
            var target = System.IO.Path.Combine(folder, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, data);
        }
    }

    public static byte[] Data(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 + seed)).ToArray();

    private static byte[] Encode(object value) => value switch
    {
        long number => Encoding.ASCII.GetBytes($"i{number}e"),
        string text => Encode(Encoding.UTF8.GetBytes(text)),
        byte[] bytes => [.. Encoding.ASCII.GetBytes($"{bytes.Length}:"), .. bytes],
        SortedDictionary<string, object> dictionary =>
            [(byte)'d', .. dictionary.SelectMany(pair => Encode(pair.Key).Concat(Encode(pair.Value))), (byte)'e'],
        IEnumerable<object> list => [(byte)'l', .. list.SelectMany(Encode), (byte)'e'],
        _ => throw new ArgumentException(value.GetType().Name),
    };
}

/// <summary>A temporary folder with a data directory, and a TorrentService on it as the program starts one.</summary>
public abstract class ServiceTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("vellenix-").FullName;
    protected string DataDirectory => System.IO.Path.Combine(Root, "data");
    protected string Downloads => System.IO.Path.Combine(Root, "downloads");
    protected Func<HttpRequestMessage, HttpResponseMessage> Serve = _ => new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);

    public void Dispose() => Directory.Delete(Root, true);

    protected async Task<VelleNix.Core.TorrentService> StartAsync(bool startPaused = false)
    {
        var service = new VelleNix.Core.TorrentService(DataDirectory, startPaused, new HttpClient(new Handler(this)));
        await service.InitializeAsync();
        return service;
    }

    /// <summary>A .torrent of two files in Root/src, and optionally its data in Downloads.</summary>
    protected (string Path, string Hash) Torrent(string name, bool withData = false, int seed = 1)
    {
        (string, byte[])[] files = [("a.bin", TestTorrent.Data(20000, seed)), ("sub/b.bin", TestTorrent.Data(5000, seed + 1))];
        if (withData) TestTorrent.WriteData(Downloads, name, files);
        return TestTorrent.Write(System.IO.Path.Combine(Root, "src"), name, files);
    }

    protected static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; !condition(); wait += 20)
        {
            if (wait > 10000) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    /// <summary>Answers every request with Serve, so no request leaves this machine.</summary>
    protected sealed class Handler(ServiceTest test) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(test.Serve(request));
    }
}
