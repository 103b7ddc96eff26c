/*
 * Tests for TorrentService covering adding, pausing, removing, moving, tuning, rechecking,
 * settings and restart, each run against a fresh service from StartAsync. Torrent files are built
 * by the Torrent helper, which returns their path and hash. Web downloads are answered by the
 * Serve handler. Persistence is checked by StartAsyncAfter, which shuts a service down and starts
 * a new one on the same data directory, so every value asserted after it must have been saved.
 */
using System.Net;
using MonoTorrent;
using MonoTorrent.Client;
using VelleNix.Core;

namespace VelleNix.Tests;

public sealed class TorrentServiceTests : ServiceTest
{
    private const string Magnet = "magnet:?xt=urn:btih:CIQDAS2WKCSFRK5XHNRFBDW4FCO6XRIQ&dn=Film";

    [Fact]
    public async Task AddsFromFileMagnetAndLinkWithPrioritiesAndCategory()
    {
        var service = await StartAsync();
        var (file, hash) = Torrent("Album");
        // The third argument false leaves the job paused (asserted below), and the category is
        // passed with spaces to show it gets trimmed.
        await service.AddAsync(file, Downloads, false, new Dictionary<string, Priority> { ["a.bin"] = Priority.High, [Path.Combine("sub", "b.bin")] = Priority.DoNotDownload }, "  Музыка  ");
        await service.AddAsync(Magnet, Downloads, true, null, "");
        var linked = File.ReadAllBytes(Torrent("Linked", seed: 5).Path);
        // Serve stubs the HTTP responses: only the path /t.torrent returns torrent bytes, and any
        // other path gets an HTML page, which the https case below relies on.
        Serve = request => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(request.RequestUri!.AbsolutePath == "/t.torrent" ? linked : "<html></html>"u8.ToArray()) };
        await service.AddAsync("http://127.0.0.1/t.torrent", Downloads, false, null, "");

        var album = service.Jobs[0];
        // The job keeps the path it was added from as its source, and its category comes back
        // trimmed.
        Assert.Equal(("Album", "Музыка", file, true), (album.Name, album.Category, album.Record.Source, album.IsPaused));
        Assert.Equal([Priority.High, Priority.DoNotDownload], album.Files.Select(f => f.Priority));
        // After b.bin is set to DoNotDownload, the expected text is 20000 "of" 25000 bytes.
        Assert.Equal(DisplayFormat.Bytes(20000) + " из " + DisplayFormat.Bytes(25000), album.SizeText);
        // A copy of the torrent is kept under the data directory, named by its hash.
        Assert.True(File.Exists(Path.Combine(DataDirectory, "torrents", hash + ".torrent")));
        // A magnet job reports "Fetching metadata" until its metadata arrives.
        Assert.Equal("Получение метаданных", service.Jobs[1].Status);
        Assert.Equal(("Linked", "http://127.0.0.1/t.torrent"), (service.Jobs[2].Name, service.Jobs[2].Record.Source));
        // Queue tickets count up from 1 in the order the jobs were added.
        Assert.Equal([1L, 2L, 3L], service.Jobs.Select(j => j.Record.QueueTicket));
        // Only the non-empty category is listed, because the magnet and link jobs were added with
        // "".
        Assert.Equal(["Музыка"], service.Categories);

        // Adding the same torrent again fails even with a different save path, with the message
        // "This torrent is already in the list."
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddAsync(file, Root, true, null, ""));
        Assert.Equal("Этот торрент уже есть в списке.", duplicate.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => service.AddAsync("https://127.0.0.1/page", Downloads, true, null, ""));
        // A category containing a slash is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddAsync(Torrent("Other").Path, Downloads, true, null, "a/b"));
        // None of the three failed adds left a job behind.
        Assert.Equal(3, service.Jobs.Count);
    }

    [Fact]
    public async Task PauseResumeAndForceStart()
    {
        var service = await StartAsync();
        await service.AddAsync(Torrent("Album", withData: true).Path, Downloads, true, null, "");
        var job = service.Jobs[0];
        // The data already exists on disk, so the job reaches Seeding without downloading.
        await Until(() => job.Manager.State == TorrentState.Seeding);
        Assert.Equal("Раздаётся", job.Status);

        await service.PauseAllAsync();
        Assert.Equal((true, TorrentState.Stopped, "На паузе"), (job.IsPaused, job.Manager.State, job.Status));
        await service.ResumeAllAsync();
        Assert.Equal((false, TorrentState.Seeding), (job.IsPaused, job.Manager.State));
        await service.PauseAsync(job);
        // Force-starting a paused job also unpauses it.
        await service.ForceStartAsync(job, true);
        Assert.Equal((true, false, TorrentState.Seeding), (job.IsForced, job.IsPaused, job.Manager.State));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public async Task RemoveDeletesWhatWasChosenAndNothingElse(bool deleteData, bool deleteTorrentFile)
    {
        var service = await StartAsync();
        var (file, hash) = Torrent("Album", withData: true);
        var other = Path.Combine(Downloads, "other.txt");
        File.WriteAllText(other, "not the torrent's");
        await service.AddAsync(file, Downloads, false, null, "");
        // SourceFile gives back the path the torrent was added from.
        Assert.Equal(file, TorrentService.SourceFile(service.Jobs[0]));

        await service.RemoveAsync(service.Jobs[0], deleteData, deleteTorrentFile);

        Assert.Empty(service.Jobs);
        // Whatever the options are, no file named by the hash stays in the service's own torrent
        // store.
        Assert.Empty(Directory.GetFiles(Path.Combine(DataDirectory, "torrents"), hash + ".*"));
        Assert.Equal(!deleteData, Directory.Exists(Path.Combine(Downloads, "Album")));
        Assert.Equal(!deleteTorrentFile, File.Exists(file));
        // An unrelated file in the same folder must survive every combination of options.
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task MoveTakesTheDataAndTheRecordAlong()
    {
        var service = await StartAsync();
        await service.AddAsync(Torrent("Album", withData: true).Path, Downloads, false, null, "");
        var target = Path.Combine(Root, "archive");

        await service.MoveAsync(service.Jobs[0], target);

        Assert.True(File.Exists(Path.Combine(target, "Album", "sub", "b.bin")));
        Assert.False(Directory.Exists(Path.Combine(Downloads, "Album")));
        // This directory is created and stays empty, so the magnet job below has no data to move.
        var empty = Directory.CreateDirectory(Path.Combine(Root, "empty")).FullName;
        await service.AddAsync(Magnet, empty, false, null, "");
        await service.MoveAsync(service.Jobs[1], target);
        // Moving a job with no data must not delete its old directory.
        Assert.True(Directory.Exists(empty));
        // The new save path is persisted, so the job comes back with it after a restart.
        Assert.Equal(target, (await StartAsyncAfter(service)).Jobs[0].SavePath);
    }

    [Fact]
    public async Task LimitsPrioritiesCategoryAndTrackerAreAppliedAndKept()
    {
        var service = await StartAsync();
        await service.AddAsync(Torrent("Album").Path, Downloads, false, null, "");
        var job = service.Jobs[0];

        await service.SetLimitsAsync(job, 100, 50, 1.5);
        await service.SetPrioritiesAsync(job, new Dictionary<string, Priority> { ["a.bin"] = Priority.Low, [Path.Combine("sub", "b.bin")] = Priority.High });
        await service.SetCategoryAsync(job, "Фильмы ");
        await service.AddTrackerAsync(job, "udp://127.0.0.1:6969/announce");
        // Adding the same tracker a second time fails, and a tracker with an ftp scheme is
        // rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddTrackerAsync(job, "udp://127.0.0.1:6969/announce"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddTrackerAsync(job, "ftp://127.0.0.1/"));

        // Limits are given in KiB/s and applied in bytes: 100 × 1024 = 102400 and 50 × 1024 =
        // 51200.
        Assert.Equal((102400, 51200), (job.Manager.Settings.MaximumDownloadRate, job.Manager.Settings.MaximumUploadRate));
        Assert.Equal(1.5, job.AppliedRatioLimit);
        Assert.Equal([Priority.Low, Priority.High], job.Manager.Files.Select(f => f.Priority));
        Assert.Equal("Фильмы", job.Category);
        // Two trackers are expected, so the rejected duplicate was not added.
        Assert.Equal(2, job.Trackers.Count);
        await service.RefreshPeersAsync(job);
        // Expected text: "Connections: 0 · seeds: 0 · leechers: 0".
        Assert.Equal("Соединений: 0 · сидов: 0 · личей: 0", job.PeerSummary);

        var restored = (await StartAsyncAfter(service)).Jobs[0];
        Assert.Equal((100, 50, 1.5, "Фильмы"), (restored.Record.DownloadLimitKiB, restored.Record.UploadLimitKiB, restored.Record.RatioLimit, restored.Category));
        Assert.Equal([Priority.Low, Priority.High], restored.Manager.Files.Select(f => f.Priority));
        Assert.Contains(restored.Trackers, t => t.Url == "udp://127.0.0.1:6969/announce");
        Assert.Equal(102400, restored.Manager.Settings.MaximumDownloadRate);
    }

    [Fact]
    public async Task RecheckFindsCompleteAndDamagedData()
    {
        var service = await StartAsync();
        await service.AddAsync(Torrent("Album", withData: true).Path, Downloads, false, null, "");
        var job = service.Jobs[0];

        await service.RecheckAsync(job);
        // A recheck of a stopped job with full data marks it complete and leaves it Stopped.
        Assert.Equal((true, "100.0%", false, TorrentState.Stopped), (job.IsComplete, job.ProgressText, job.IsChecking, job.Manager.State));

        // OpenWrite starts at position 0, so this overwrites the first byte of a.bin and damages
        // its start.
        await using (var stream = File.OpenWrite(Path.Combine(Downloads, "Album", "a.bin"))) stream.WriteByte(0xFF);
        await service.ResumeAsync(job);
        await Until(() => job.Manager.State == TorrentState.Seeding);
        await service.RecheckAsync(job);
        Assert.False(job.IsComplete);
        Assert.Equal(TorrentState.Downloading, job.Manager.State);
        // The expected progress loses exactly 16384 of the 25000 bytes: 100 − 65.536 = 34.464%.
        Assert.Equal(100 - 100.0 * 16384 / 25000, job.Progress, 3);

        await service.AddAsync(Magnet, Downloads, false, null, "");
        // A magnet job without metadata has nothing to check against, so the recheck throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RecheckAsync(service.Jobs[1]));
    }

    [Fact]
    public async Task SettingsAreAppliedSavedAndTrafficResets()
    {
        var service = await StartAsync();
        Assert.True(service.FirstRun);
        await service.AddAsync(Torrent("Album").Path, Downloads, false, null, "");
        // The changes go to a clone, so they reach the service only through SaveSettingsAsync.
        var candidate = service.Settings.Clone();
        (candidate.DownloadLimitKiB, candidate.MaximumConnections, candidate.SeedRatioLimit, candidate.EnableDht) = (300, 40, 2, false);
        service.Settings.TrafficDownloaded = 5000;

        await service.SaveSettingsAsync(candidate);
        // ResetTrafficAsync returns a new settings object with the counters at zero, and it does
        // not hand back the live instance.
        var reset = await service.ResetTrafficAsync();

        Assert.Equal(0, reset.TrafficDownloaded);
        Assert.NotSame(service.Settings, reset);
        // The global seed ratio saved in the settings is applied to an existing job.
        Assert.Equal(2, service.Jobs[0].AppliedRatioLimit);
        var again = await StartAsyncAfter(service);
        Assert.False(again.FirstRun);
        Assert.Equal((300, 40, 2.0, false, 0L), (again.Settings.DownloadLimitKiB, again.Settings.MaximumConnections, again.Settings.SeedRatioLimit, again.Settings.EnableDht, again.Settings.TrafficDownloaded));
        Assert.Equal(2, again.Jobs[0].AppliedRatioLimit);
    }

    [Fact]
    public async Task RestartBringsBackEveryTorrentAsItWas()
    {
        var service = await StartAsync();
        var (file, _) = Torrent("Album", withData: true);
        await service.AddAsync(file, Downloads, true, null, "");
        await service.AddAsync(Magnet, Root, false, null, "Кино");
        // The test waits for completion so the restored job can be checked for seeding, and the
        // source file is deleted afterwards.
        await Until(() => service.Jobs[0].IsComplete);
        File.Delete(file);

        var restored = await StartAsyncAfter(service);

        Assert.Equal(["Album", "Film"], restored.Jobs.Select(j => j.Name));
        // After the restart the deleted path is still kept as the source, because the job loads
        // from the stored copy.
        Assert.Equal((file, Downloads, false), (restored.Jobs[0].Record.Source, restored.Jobs[0].SavePath, restored.Jobs[0].IsPaused));
        Assert.Equal((Root, "Кино", true), (restored.Jobs[1].SavePath, restored.Jobs[1].Category, restored.Jobs[1].IsPaused));
        await Until(() => restored.Jobs[0].Manager.State == TorrentState.Seeding);
        // When started paused, every restored job is paused and stopped, even one that was
        // seeding.
        Assert.True((await StartAsyncAfter(restored, startPaused: true)).Jobs.All(j => j.IsPaused && j.Manager.State == TorrentState.Stopped));
    }

    /// <summary>Shuts the service down and starts a new one on the same data directory, as a restart does.</summary>
    private async Task<TorrentService> StartAsyncAfter(TorrentService service, bool startPaused = false)
    {
        // The old service is shut down first, so its state is saved before the new instance reads
        // the same directory.
        await service.ShutdownAsync();
        return await StartAsync(startPaused);
    }
}
