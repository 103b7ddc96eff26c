/*
 * Tests TorrentJob directly on a ClientEngine manager, without TorrentService, for a torrent
 * loaded from a .torrent file and for one added from a magnet link before its metadata arrives.
 */
using MonoTorrent;
using MonoTorrent.Client;
using VelleNix.Core;

namespace VelleNix.Tests;

public sealed class TorrentJobTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("vellenix-job-").FullName;
    private readonly ClientEngine engine = new(new EngineSettingsBuilder().ToSettings());

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task TorrentFileLoadsIntoJobWithNameSizeFilesAndMagnet()
    {
        var (path, hash) = TestTorrent.Write(folder, "Album",
            ("cd1/a.bin", TestTorrent.Data(20000, 1)), ("b.bin", TestTorrent.Data(4480, 2)));
        var torrent = await Torrent.LoadAsync(path);
        var job = new TorrentJob(await engine.AddAsync(torrent, folder, new TorrentSettingsBuilder().ToSettings()), new SessionRecord());
        job.Refresh();

        Assert.Equal("Album", job.Name);
        Assert.Equal(DisplayFormat.Bytes(24480), job.SizeText);
        Assert.Equal([Path.Combine("cd1", "a.bin"), "b.bin"], job.Files.Select(f => f.Path));
        Assert.Equal([20000L, 4480L], job.Files.Select(f => f.Length));
        // The magnet URI is built from the info hash returned by TestTorrent.Write and the
        // torrent's name.
        Assert.Equal("magnet:?xt=urn:btih:" + hash + "&dn=Album", job.MagnetUri);
        Assert.Equal("0.0%", job.ProgressText);
    }

    [Fact]
    public async Task MagnetLinkWaitsForMetadata()
    {
        // The link carries a 32-character base32 hash and an escaped tracker address.
        Assert.True(MagnetLink.TryParse("magnet:?xt=urn:btih:CIQDAS2WKCSFRK5XHNRFBDW4FCO6XRIQ&dn=Film&tr=udp%3A%2F%2F127.0.0.1%3A1", out var magnet));
        var job = new TorrentJob(await engine.AddAsync(magnet, folder, new TorrentSettingsBuilder().ToSettings()), new SessionRecord());
        await job.Manager.StartAsync();
        job.Refresh();

        Assert.Equal("Film", job.Name);
        Assert.Equal("Получение метаданных", job.Status);
        Assert.Equal("Ожидание метаданных", job.ProgressText);
        // The hash comes back as 40 hex digits, and the tracker is escaped again.
        Assert.Equal("magnet:?xt=urn:btih:1220304B5650A458ABB73B62508EDC289DEBC510&dn=Film&tr=udp%3A%2F%2F127.0.0.1%3A1", job.MagnetUri);
        // A link with no xt hash does not parse.
        Assert.False(MagnetLink.TryParse("magnet:?dn=nothing", out _));
    }
}
