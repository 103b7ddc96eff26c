/*
 * Tests the background rules by calling TorrentService.TickAsync directly with chosen times, so
 * completion, traffic periods, speed schedules, queue slots, seeding limits and the watch folder
 * all follow the DateTime passed in rather than the clock. Each test starts a service in the
 * ServiceTest temporary folder, adds torrents through AddAsync, changes Settings, ticks, and then
 * checks job state, status text and the MonoTorrent manager's state or rate limits.
 */
using MonoTorrent.Client;
using VelleNix.Core;

namespace VelleNix.Tests;

/// <summary>The background rules, through the tick the main window's timer calls.</summary>
public sealed class TickTests : ServiceTest
{
    /// <summary>
    /// A fixed time at noon, so the schedule window and the day offsets below give known results.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 14, 12, 0, 0);

    /// <summary>
    /// The seed is the name's length, so torrents with names of different lengths get different
    /// data and different info hashes; with data already in Downloads the job seeds, and without it
    /// the job downloads.
    /// </summary>
    private async Task<TorrentJob> AddAsync(TorrentService service, string name, bool withData, bool start = true)
    {
        await service.AddAsync(Torrent(name, withData, seed: name.Length).Path, Downloads, start, null, "");
        var job = service.Jobs[^1];
        // Waiting here means every test starts from a job that is already active, so a hold or
        // release seen later comes from the tick.
        if (start) await Until(() => job.Manager.State is TorrentState.Seeding or TorrentState.Downloading);
        return job;
    }

    [Fact]
    public async Task CompletionIsStampedAnnouncedAndMovedOnce()
    {
        var service = await StartAsync();
        var completed = new List<TorrentJob>();
        service.Completed += completed.Add;
        service.Settings.MoveCompletedEnabled = true;
        service.Settings.MoveCompletedDirectory = Path.Combine(Root, "done");
        var job = await AddAsync(service, "Album", withData: true);

        // Two ticks in a row check that completion is handled only once; the stamp is the first
        // tick's time.
        await service.TickAsync(Now);
        await service.TickAsync(Now.AddSeconds(1));

        Assert.Equal([job], completed);
        Assert.Equal((Now, true, "", "Раздаётся"), (job.CompletedAt, job.Record.AutoMoved, job.Warning, job.Status));
        Assert.True(File.Exists(Path.Combine(Root, "done", "Album", "a.bin")));
        await service.ShutdownAsync();
        // After a restart the completion time is restored and a later tick does not raise
        // Completed again.
        service = await StartAsync();
        service.Completed += completed.Add;
        await service.TickAsync(Now.AddDays(1));
        Assert.Equal((1, Now), (completed.Count, service.Jobs[0].CompletedAt));

        (service.Settings.MoveCompletedEnabled, service.Settings.MoveCompletedDirectory) = (true, Path.Combine(Root, "done", "Album", "a.bin", "x"));
        var other = await AddAsync(service, "Other", withData: true);
        await service.TickAsync(Now);
        Assert.StartsWith("Не удалось перенести", other.Warning);
    }

    [Fact]
    public async Task TrafficLimitHoldsAndReleasesByDirectionAndPeriod()
    {
        var service = await StartAsync();
        var job = await AddAsync(service, "Album", withData: false);
        var forced = await AddAsync(service, "Forced", withData: false);
        await service.ForceStartAsync(forced, true);
        var settings = service.Settings;
        (settings.TrafficLimitMiB, settings.TrafficSince, settings.TrafficDownloaded) = (1, Now, 2 * 1024 * 1024);

        await service.TickAsync(Now);
        Assert.Equal(("В очереди · лимит трафика", TorrentState.Stopped), (job.Status, job.Manager.State));
        // The force-started job keeps downloading despite the limit.
        Assert.Equal(TorrentState.Downloading, forced.Manager.State);

        // With only uploads counted, the 2 MiB of downloads no longer count toward the limit, and
        // the job is released.
        settings.TrafficDirection = TrafficLedger.UploadedOnly;
        await service.TickAsync(Now);
        Assert.Equal((false, TorrentState.Downloading), (job.IsQueued, job.Manager.State));

        settings.TrafficDirection = TrafficLedger.BothDirections;
        await service.TickAsync(Now);
        Assert.True(job.TrafficBlocked);
        // Thirty-two days later the counted traffic is reset to 0 and the job is released.
        await service.TickAsync(Now.AddDays(32));
        Assert.Equal((false, 0L), (job.IsQueued, settings.TrafficDownloaded));
    }

    [Fact]
    public async Task EconomyModeBySwitchAndBySchedule()
    {
        var service = await StartAsync();
        var settings = service.Settings;
        (settings.DownloadLimitKiB, settings.UploadLimitKiB, settings.AltDownloadLimitKiB, settings.AltUploadLimitKiB) = (500, 400, 100, 50);

        await service.TickAsync(Now);
        Assert.Equal((512000, 409600), (service.Engine.Settings.MaximumDownloadRate, service.Engine.Settings.MaximumUploadRate));
        settings.AltSpeedLimits = true;
        await service.TickAsync(Now);
        Assert.Equal((102400, 51200), (service.Engine.Settings.MaximumDownloadRate, service.Engine.Settings.MaximumUploadRate));
        (settings.AltSpeedLimits, settings.SpeedScheduleEnabled, settings.ScheduleStart, settings.ScheduleEnd) = (false, true, "11:00", "13:00");
        await service.TickAsync(Now);
        Assert.Equal(102400, service.Engine.Settings.MaximumDownloadRate);
        await service.TickAsync(Now.AddHours(2));
        Assert.Equal(512000, service.Engine.Settings.MaximumDownloadRate);
    }

    [Fact]
    public async Task FreeSpaceGuardHoldsDownloadsOnly()
    {
        var service = await StartAsync();
        var download = await AddAsync(service, "Album", withData: false);
        var seed = await AddAsync(service, "Seed", withData: true);
        // No disk has int.MaxValue MiB free, so the download is held, while the seeding job is
        // left alone.
        service.Settings.MinFreeSpaceMiB = int.MaxValue;

        await service.TickAsync(Now);
        Assert.Equal(("В очереди · нет места", "Раздаётся"), (download.Status, seed.Status));

        service.Settings.MinFreeSpaceMiB = 1;
        await service.TickAsync(Now);
        Assert.Equal((false, TorrentState.Downloading), (download.SpaceBlocked, download.Manager.State));
    }

    [Fact]
    public async Task QueueKeepsSlotsInTicketOrder()
    {
        var service = await StartAsync();
        var settings = service.Settings;
        // With one download slot, the first added keeps it, the next two are queued, and the
        // paused job is not queued.
        settings.MaxActiveDownloads = 1;
        var (first, second, third) = (await AddAsync(service, "A", false), await AddAsync(service, "BB", false), await AddAsync(service, "CCC", false));
        var paused = await AddAsync(service, "DDDD", false, start: false);

        await service.TickAsync(Now);
        Assert.Equal([false, true, true, false], new[] { first, second, third, paused }.Select(j => j.IsQueued));
        Assert.Equal(("В очереди", "На паузе"), (second.Status, paused.Status));

        // Force-starting the third takes it out of the queue without taking the first one's slot.
        await service.ForceStartAsync(third, true);
        await service.TickAsync(Now);
        Assert.Equal([false, true, false], new[] { first, second, third }.Select(j => j.IsQueued));

        var seedOne = await AddAsync(service, "Seed1", true);
        var seedTwo = await AddAsync(service, "Seed22", true);
        (settings.MaxActiveDownloads, settings.MaxActiveSeeds, settings.MaxActiveTotal) = (0, 1, 3);
        await service.TickAsync(Now);
        Assert.Equal([false, false, false, true], new[] { first, second, seedOne, seedTwo }.Select(j => j.IsQueued));
        (settings.SeedingHasPriority, settings.MaxActiveTotal) = (true, 2);
        await service.TickAsync(Now);
        Assert.Equal([false, true, false, true], new[] { first, second, seedOne, seedTwo }.Select(j => j.IsQueued));

        // A restart restores the queue and the rules apply from the first tick.
        await service.SaveSettingsAsync(settings);
        await service.ShutdownAsync();
        var restored = await StartAsync();
        await restored.TickAsync(Now);
        // Jobs come back in the order they were added (first, second, third, paused, seedOne,
        // seedTwo), with the same queue flags from the first tick on.
        Assert.Equal([false, true, false, false, false, true], restored.Jobs.Select(j => j.IsQueued));
    }

    [Fact]
    public async Task SeedingLimitStopsOrThrottlesAfterMinimumTimeAndSeeds()
    {
        var service = await StartAsync();
        var settings = service.Settings;
        (settings.SeedRatioLimit, settings.MinSeedingMinutes, settings.MinConnectedSeeds) = (1.5, 10, 1);
        var job = await AddAsync(service, "Album", withData: true);
        (job.Record.TotalDownloaded, job.Record.TotalUploaded) = (1000, 2000);

        await service.TickAsync(Now);
        // After 11 minutes the seeding time is 660 seconds, past the minimum, but no connected
        // seed has been counted, so the job still runs.
        await service.TickAsync(Now.AddMinutes(11));
        Assert.Equal((660L, false), (job.Record.SeededSeconds, job.IsPaused));
        // One counted seeder meets MinConnectedSeeds, so the same tick time now stops the job.
        job.CountSeeder(true);
        await service.TickAsync(Now.AddMinutes(11));
        Assert.Equal(("На паузе · лимит раздачи", TorrentState.Stopped), (job.Status, job.Manager.State));

        // A limit of 3 is above the ratio of 2, so the stopped job resumes and its ratio stop is
        // cleared.
        settings.SeedRatioLimit = 3;
        await service.TickAsync(Now.AddMinutes(12));
        Assert.Equal((false, false, TorrentState.Seeding), (job.IsPaused, job.Record.RatioStopped, job.Manager.State));

        (settings.SeedRatioLimit, settings.SeedingGoalUploadKiB) = (1.5, 20);
        await service.TickAsync(Now.AddMinutes(13));
        Assert.Equal((true, false, 20480), (job.Record.GoalThrottled, job.IsPaused, job.Manager.Settings.MaximumUploadRate));
        // Resuming clears the cap, and the upload rate goes back to 0, which MonoTorrent treats as
        // no limit.
        await service.ResumeAsync(job);
        await service.TickAsync(Now.AddMinutes(14));
        Assert.Equal((false, 0), (job.Record.GoalThrottled, job.Manager.Settings.MaximumUploadRate));
    }

    [Fact]
    public async Task WatchFolderAddsNewFilesAndDoesNotRetryBadOnes()
    {
        var service = await StartAsync();
        var watch = Path.Combine(Root, "watch");
        (service.Settings.WatchFolderEnabled, service.Settings.WatchFolderPath, service.Settings.StartPausedByDefault, service.Settings.DownloadDirectory) = (true, watch, true, Downloads);
        TestTorrent.Write(watch, "Good", ("a.bin", TestTorrent.Data(100, 1)));
        File.WriteAllText(Path.Combine(watch, "bad.torrent"), "not a torrent");

        await service.TickAsync(Now);
        Assert.Equal(("Good", true, Downloads), (service.Jobs.Single().Name, service.Jobs[0].IsPaused, service.Jobs[0].SavePath));

        // A valid torrent written under the name that failed before is not tried again.
        File.Copy(Torrent("Album").Path, Path.Combine(watch, "bad.torrent"), true);
        await service.TickAsync(Now);
        Assert.Single(service.Jobs);
    }
}
