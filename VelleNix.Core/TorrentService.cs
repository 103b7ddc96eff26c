using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using MonoTorrent;
using MonoTorrent.Client;
using MonoTorrent.Connections;

namespace VelleNix.Core;

/// <summary>
/// Owns the engine, the jobs and the settings, and keeps them in the data directory: settings.json,
/// rss.json, and in torrents/ one SessionRecord and a copy of the .torrent per torrent, named by its
/// info hash; the engine's cache goes to cache/. Every change a user makes is written at once, and a
/// failure comes back as an exception with a message the dialogs show as it is.
/// </summary>
public sealed class TorrentService(string dataDirectory, bool startPaused, HttpClient? http = null)
{
    private const int MaxTorrentBytes = 32 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly HttpClient http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private readonly string torrentsDirectory = Path.Combine(dataDirectory, "torrents");
    private readonly string settingsPath = Path.Combine(dataDirectory, "settings.json");
    /// <summary>Jobs the user resumed past their seeding limit; the limit stops them again only once it is raised and reached anew.</summary>
    private readonly HashSet<TorrentJob> ratioLifted = [];
    /// <summary>Watch-folder files already tried, so a bad one is not retried every tick.</summary>
    private readonly HashSet<string> watched = new(StringComparer.OrdinalIgnoreCase);
    private DateTime savedAt;
    private bool ticking;

    internal ClientEngine Engine { get; private set; } = null!;
    public string DataDirectory => dataDirectory;
    public AppSettings Settings { get; private set; } = new();
    /// <summary>No settings file was found: the program runs here for the first time.</summary>
    public bool FirstRun { get; private set; }
    public ObservableCollection<TorrentJob> Jobs { get; } = [];
    public RssService Rss { get; private set; } = null!;
    public IReadOnlyList<string> Categories => Jobs.Select(j => j.Category).Where(c => c.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
    /// <summary>Raised by the tick when a torrent completes.</summary>
    public event Action<TorrentJob>? Completed;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(torrentsDirectory);
        FirstRun = !File.Exists(settingsPath);
        Settings = await ReadAsync<AppSettings>(settingsPath) ?? new AppSettings();
        Engine = new ClientEngine(EngineSettingsOf(DateTime.Now));
        Rss = new RssService(Path.Combine(dataDirectory, "rss.json"), this.http);
        await Rss.LoadAsync();
        var records = new List<(string Key, SessionRecord Record)>();
        foreach (var path in Directory.GetFiles(torrentsDirectory, "*.json"))
            if (await ReadAsync<SessionRecord>(path) is { } record)
                records.Add((Path.GetFileNameWithoutExtension(path), record));
        var resume = Settings.ResumeOnStartup && !startPaused;
        foreach (var (key, record) in records.OrderBy(r => r.Record.QueueTicket))
        {
            var copy = Path.Combine(torrentsDirectory, key + ".torrent");
            var manager = File.Exists(copy)
                ? await Engine.AddAsync(await Torrent.LoadAsync(copy), record.SavePath, TorrentSettingsOf(record))
                : MagnetLink.TryParse(record.Source, out var magnet)
                    ? await Engine.AddAsync(magnet, record.SavePath, TorrentSettingsOf(record))
                    : null;
            // A record whose torrent is gone cannot be restored; it stays on disk untouched.
            if (manager is null) continue;
            await AttachAsync(manager, record);
            // Without resuming, every torrent waits paused for the user.
            if (!resume) (record.Paused, record.Queued) = (true, false);
            else if (!record.Paused) await manager.StartAsync();
        }
    }

    /// <summary>Adds a .torrent path, a magnet link or an http(s) link; priorities null means every file.</summary>
    public async Task AddAsync(string source, string savePath, bool start, IReadOnlyDictionary<string, Priority>? priorities, string category)
    {
        category = CategoryName.Normalize(category);
        byte[]? data = null;
        MagnetLink? magnet = null;
        if (source.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            if (!MagnetLink.TryParse(source, out magnet))
                throw new ArgumentException("Некорректная magnet-ссылка.");
        }
        else if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            data = await HttpFetch.GetBytesAsync(http, uri, MaxTorrentBytes, CancellationToken.None);
        else
            data = await File.ReadAllBytesAsync(source);
        if (data is not null && !InternetArchive.LooksLikeTorrent(data))
            throw new InvalidDataException("Это не торрент-файл.");
        var torrent = data is null ? null : Torrent.Load(data);
        var hashes = torrent?.InfoHashes ?? magnet!.InfoHashes;
        if (Jobs.Any(j => j.Manager.InfoHashes.Equals(hashes)))
            throw new InvalidOperationException("Этот торрент уже есть в списке.");

        var record = new SessionRecord
        {
            Source = source,
            SavePath = savePath,
            Paused = !start,
            Category = category,
            QueueTicket = Jobs.Select(j => j.Record.QueueTicket).DefaultIfEmpty().Max() + 1,
            FilePriorities = priorities?.ToDictionary() ?? [],
        };
        Directory.CreateDirectory(torrentsDirectory);
        // The service keeps its own copy: the source file may be temporary or deleted later.
        if (data is not null) await File.WriteAllBytesAsync(Path.Combine(torrentsDirectory, Key(hashes) + ".torrent"), data);
        var manager = torrent is null
            ? await Engine.AddAsync(magnet!, savePath, TorrentSettingsOf(record))
            : await Engine.AddAsync(torrent, savePath, TorrentSettingsOf(record));
        var job = await AttachAsync(manager, record);
        await SaveAsync(job);
        if (start) await manager.StartAsync();
        job.Refresh();
    }

    /// <summary>The search window's form: a .torrent file into the default folder; returns its name.</summary>
    public async Task<string> AddFileAsync(string path)
    {
        await AddAsync(path, Settings.DownloadDirectory, !Settings.StartPausedByDefault, null, "");
        return Jobs[^1].Name;
    }

    /// <summary>RssWindow's form: the item's torrent into the default folder, with the feed's category.</summary>
    public Task AddFeedItemAsync(RssItem item, RssFeed feed)
        => AddAsync(item.Source, Settings.DownloadDirectory, !Settings.StartPausedByDefault, null, feed.Category);

    public async Task PauseAsync(TorrentJob job)
    {
        (job.Record.Paused, job.Record.Queued, job.Record.RatioStopped) = (true, false, false);
        await job.Manager.StopAsync();
        await SaveAsync(job);
        job.Refresh();
    }

    public async Task ResumeAsync(TorrentJob job)
    {
        (job.Record.Paused, job.Record.Queued, job.Record.RatioStopped) = (false, false, false);
        if (job.SeedLimitHit) ratioLifted.Add(job);
        if (job.Record.GoalThrottled)
        {
            job.Record.GoalThrottled = false;
            await job.Manager.UpdateSettingsAsync(TorrentSettingsOf(job.Record, job.Manager.Settings));
        }
        await job.Manager.StartAsync();
        await SaveAsync(job);
        job.Refresh();
    }

    /// <summary>A force-started torrent runs outside the queue and is never held by the rules.</summary>
    public async Task ForceStartAsync(TorrentJob job, bool on)
    {
        job.Record.ForceStart = on;
        if (on) await ResumeAsync(job);
        else await SaveAsync(job);
    }

    public async Task PauseAllAsync()
    {
        foreach (var job in Jobs.Where(j => !j.IsPaused || j.IsQueued).ToList()) await PauseAsync(job);
    }

    public async Task ResumeAllAsync()
    {
        foreach (var job in Jobs.Where(j => j.IsPaused).ToList()) await ResumeAsync(job);
    }

    /// <summary>The user's .torrent behind a job: its Source when that is an existing .torrent file.</summary>
    public static string? SourceFile(TorrentJob job)
        => job.Record.Source.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(job.Record.Source)
            ? job.Record.Source
            : null;

    /// <summary>The service's own copy and record always go; the data and the user's .torrent on request.</summary>
    public async Task RemoveAsync(TorrentJob job, bool deleteData, bool deleteTorrentFile)
    {
        await Engine.RemoveAsync(job.Manager);
        Jobs.Remove(job);
        ratioLifted.Remove(job);
        var key = Key(job.Manager.InfoHashes);
        File.Delete(Path.Combine(torrentsDirectory, key + ".json"));
        File.Delete(Path.Combine(torrentsDirectory, key + ".torrent"));
        if (deleteTorrentFile && SourceFile(job) is { } source) File.Delete(source);
        if (!deleteData) return;
        var root = Path.GetFullPath(job.Manager.SavePath);
        foreach (var file in job.Manager.Files)
        {
            File.Delete(file.FullPath);
            // The torrent's own folders go once empty; the save folder and the rest of it stay.
            for (var folder = Path.GetDirectoryName(Path.GetFullPath(file.FullPath));
                 folder is not null && folder.Length > root.Length && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any();
                 folder = Path.GetDirectoryName(folder))
                Directory.Delete(folder);
        }
    }

    public async Task MoveAsync(TorrentJob job, string destination)
    {
        await job.Manager.StopAsync();
        await job.Manager.MoveFilesAsync(destination, true);
        job.Record.SavePath = destination;
        await SaveAsync(job);
        if (!job.Record.Paused) await job.Manager.StartAsync();
        job.Refresh();
    }

    /// <summary>TorrentLimitsWindow's form; 0 means no limit.</summary>
    public async Task SetLimitsAsync(TorrentJob job, int downloadKiB, int uploadKiB, double ratio)
    {
        (job.Record.DownloadLimitKiB, job.Record.UploadLimitKiB, job.Record.RatioLimit) = (downloadKiB, uploadKiB, ratio);
        await job.Manager.UpdateSettingsAsync(TorrentSettingsOf(job.Record, job.Manager.Settings));
        await SaveAsync(job);
        job.Refresh();
    }

    /// <summary>TorrentFilesWindow's form: priorities by file path.</summary>
    public async Task SetPrioritiesAsync(TorrentJob job, IReadOnlyDictionary<string, Priority> priorities)
    {
        foreach (var file in job.Manager.Files)
            if (priorities.TryGetValue(file.Path, out var priority))
                await job.Manager.SetFilePriorityAsync(file, priority);
        job.Record.FilePriorities = priorities.ToDictionary();
        await SaveAsync(job);
        job.Refresh();
    }

    public async Task SetCategoryAsync(TorrentJob job, string category)
    {
        job.Record.Category = CategoryName.Normalize(category);
        await SaveAsync(job);
        job.Refresh();
    }

    /// <summary>Checks the job's data against the piece hashes, then returns it to the state it had.</summary>
    public async Task RecheckAsync(TorrentJob job)
    {
        if (!job.HasMetadata) throw new InvalidOperationException("Проверять нечего: метаданные ещё не получены.");
        if (job.Rechecking) return;
        job.Rechecking = true;
        try
        {
            await job.Manager.StopAsync();
            job.CheckTask = job.Manager.HashCheckAsync(!job.Record.Paused);
            job.Refresh();
            await job.CheckTask;
        }
        finally
        {
            job.AbortCheck();
            job.Refresh();
        }
    }

    public async Task AddTrackerAsync(TorrentJob job, string url)
    {
        url = url.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "udp"))
            throw new ArgumentException("Адрес трекера должен начинаться с http://, https:// или udp://.");
        if (job.Trackers.Any(t => t.Url == uri.ToString()))
            throw new InvalidOperationException("Этот трекер у торрента уже есть.");
        await job.Manager.TrackerManager.AddTrackerAsync(uri);
        job.Record.ExtraTrackers.Add(url);
        await SaveAsync(job);
        job.Refresh();
    }

    /// <summary>The peers for the details panel, one fetch at a time.</summary>
    public async Task RefreshPeersAsync(TorrentJob job)
    {
        if (job.PeersBusy) return;
        job.PeersBusy = true;
        try { job.ReplacePeers(await job.Manager.GetPeersAsync()); }
        finally { job.PeersBusy = false; }
    }

    /// <summary>SettingsWindow's form, also the tray's limits and economy switch.</summary>
    public async Task SaveSettingsAsync(AppSettings candidate)
    {
        var settings = candidate.Clone();
        // The traffic counter runs on while a dialog is open, and no dialog edits it.
        (settings.TrafficSince, settings.TrafficDownloaded, settings.TrafficUploaded) =
            (Settings.TrafficSince, Settings.TrafficDownloaded, Settings.TrafficUploaded);
        Settings = settings;
        await Engine.UpdateSettingsAsync(EngineSettingsOf(DateTime.Now));
        foreach (var job in Jobs)
        {
            (job.GlobalRatioLimit, job.GlobalGoalUploadKiB) = (Settings.SeedRatioLimit, Settings.SeedingGoalUploadKiB);
            await job.Manager.UpdateSettingsAsync(TorrentSettingsOf(job.Record, job.Manager.Settings));
            job.Refresh();
        }
        await WriteAsync(settingsPath, Settings);
    }

    public async Task<AppSettings> ResetTrafficAsync()
    {
        TrafficLedger.Reset(Settings, DateTime.Now);
        await WriteAsync(settingsPath, Settings);
        return Settings.Clone();
    }

    /// <summary>Economy mode: the switch, or the schedule's window.</summary>
    public bool EconomyActive(DateTime now) => Settings.AltSpeedLimits || SpeedSchedule.IsActive(Settings, now);

    public async Task ShutdownAsync()
    {
        foreach (var job in Jobs) CountTraffic(job);
        await SaveAllAsync();
        await Engine.StopAllAsync();
    }

    /// <summary>The main window's one-second timer: the background rules.</summary>
    public async Task TickAsync(DateTime now)
    {
        if (ticking) return;
        ticking = true;
        try
        {
            TrafficLedger.Roll(Settings, now);
            foreach (var job in Jobs.ToList())
            {
                CountTraffic(job);
                (job.GlobalRatioLimit, job.GlobalGoalUploadKiB) = (Settings.SeedRatioLimit, Settings.SeedingGoalUploadKiB);
                job.Refresh();
                await CompleteAsync(job, now);
                if (job.IsComplete && !job.IsPaused)
                {
                    // Whole seconds are counted and the rest carried, so one-second ticks lose nothing.
                    if (job.SeedingSampleAt != default)
                    {
                        var seconds = (long)(now - job.SeedingSampleAt).TotalSeconds;
                        job.Record.SeededSeconds += seconds;
                        job.SeedingSampleAt = job.SeedingSampleAt.AddSeconds(seconds);
                    }
                    else job.SeedingSampleAt = now;
                }
                else job.SeedingSampleAt = default;
                await SeedingLimitAsync(job);
            }
            var wanted = EngineSettingsOf(now);
            if (wanted.MaximumDownloadRate != Engine.Settings.MaximumDownloadRate || wanted.MaximumUploadRate != Engine.Settings.MaximumUploadRate)
                await Engine.UpdateSettingsAsync(wanted);
            await QueueAsync();
            await WatchFolderAsync();
            if (now - savedAt >= TimeSpan.FromMinutes(1))
            {
                savedAt = now;
                await SaveAllAsync();
            }
        }
        finally { ticking = false; }
    }

    private async Task CompleteAsync(TorrentJob job, DateTime now)
    {
        if (!job.IsComplete || job.WasComplete) return;
        job.WasComplete = true;
        job.Record.CompletedAt = now;
        Completed?.Invoke(job);
        if (Settings.MoveCompletedEnabled && !job.Record.AutoMoved)
        {
            job.Record.AutoMoved = true;
            try { await MoveAsync(job, Settings.MoveCompletedDirectory); }
            catch (Exception exception) { job.Warning = "Не удалось перенести завершённую загрузку: " + exception.Message; }
        }
        await SaveAsync(job);
    }

    /// <summary>
    /// A seed past its ratio limit, seeded long enough and with enough seeds around, is paused, or
    /// with a goal speed has its upload cut to it; a higher limit lifts either.
    /// </summary>
    private async Task SeedingLimitAsync(TorrentJob job)
    {
        var record = job.Record;
        if (!job.SeedLimitHit)
        {
            ratioLifted.Remove(job);
            if (record.GoalThrottled) record.GoalThrottled = false;
            else if (record.RatioStopped) (record.RatioStopped, record.Paused) = (false, false);
            else return;
        }
        else if (job.IsComplete && !record.Paused && !ratioLifted.Contains(job)
            && record.SeededSeconds >= Settings.MinSeedingMinutes * 60L
            && job.ConnectedSeeds >= Settings.MinConnectedSeeds)
        {
            if (Settings.SeedingGoalUploadKiB <= 0) (record.Paused, record.Queued, record.RatioStopped) = (true, false, true);
            else if (!record.GoalThrottled) record.GoalThrottled = true;
            else return;
        }
        else return;
        await job.Manager.UpdateSettingsAsync(TorrentSettingsOf(record, job.Manager.Settings));
        if (record.Paused) await job.Manager.StopAsync();
        else await job.Manager.StartAsync();
        await SaveAsync(job);
        job.Refresh();
    }

    /// <summary>
    /// Decides which torrents run: in QueueTicket order (seeds first with SeedingHasPriority), within
    /// the download, seed and total slots (0 = no limit), and not while the traffic limit is reached
    /// or, for a download, its drive is short of space. The others wait queued. A force-started
    /// torrent takes no slot and is never held; one the user paused is left alone.
    /// </summary>
    private async Task QueueAsync()
    {
        var overTraffic = TrafficLedger.OverLimit(Settings);
        int downloads = 0, seeds = 0, total = 0;
        var wanting = Jobs.Where(j => (!j.Record.Paused || j.Record.Queued) && !j.IsChecking)
            .OrderBy(j => Settings.SeedingHasPriority && !j.IsComplete)
            .ThenBy(j => j.Record.QueueTicket)
            .ToList();
        foreach (var job in wanting)
        {
            var seed = job.IsComplete;
            job.TrafficBlocked = !job.IsForced && overTraffic;
            job.SpaceBlocked = !job.IsForced && !seed && ShortOfSpace(job.SavePath);
            var run = job.IsForced || !job.TrafficBlocked && !job.SpaceBlocked && Fits(Settings.MaxActiveTotal, total)
                && (seed ? Fits(Settings.MaxActiveSeeds, seeds) : Fits(Settings.MaxActiveDownloads, downloads));
            if (run && !job.IsForced)
            {
                total++;
                if (seed) seeds++;
                else downloads++;
            }
            if (run == !job.Record.Paused) continue;
            job.Record.Paused = job.Record.Queued = !run;
            if (run) await job.Manager.StartAsync();
            else await job.Manager.StopAsync();
            await SaveAsync(job);
            job.Refresh();
        }
    }

    private static bool Fits(int limit, int used) => limit <= 0 || used < limit;

    private bool ShortOfSpace(string path)
    {
        if (Settings.MinFreeSpaceMiB <= 0) return false;
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace < Settings.MinFreeSpaceMiB * 1024L * 1024; }
        // A drive that is not there now has no free space to guard.
        catch (Exception exception) when (exception is IOException or ArgumentException) { return false; }
    }

    private async Task WatchFolderAsync()
    {
        if (!Settings.WatchFolderEnabled || !Directory.Exists(Settings.WatchFolderPath)) return;
        foreach (var path in Directory.GetFiles(Settings.WatchFolderPath, "*.torrent"))
        {
            if (!watched.Add(path)) continue;
            // A broken file or one already in the list is tried once per run, not every tick.
            try { await AddAsync(path, Settings.DownloadDirectory, !Settings.StartPausedByDefault, null, ""); }
            catch (Exception) { }
        }
    }

    /// <summary>Takes the job's new transfer into its record and into the period's traffic counter.</summary>
    private void CountTraffic(TorrentJob job)
    {
        var (downloaded, uploaded) = (job.Record.TotalDownloaded, job.Record.TotalUploaded);
        job.CaptureTotals();
        Settings.TrafficDownloaded += job.Record.TotalDownloaded - downloaded;
        Settings.TrafficUploaded += job.Record.TotalUploaded - uploaded;
    }

    private async Task<TorrentJob> AttachAsync(TorrentManager manager, SessionRecord record)
    {
        foreach (var file in manager.Files)
            if (record.FilePriorities.TryGetValue(file.Path, out var priority))
                await manager.SetFilePriorityAsync(file, priority);
        foreach (var url in record.ExtraTrackers)
            await manager.TrackerManager.AddTrackerAsync(new Uri(url));
        var job = new TorrentJob(manager, record)
        {
            GlobalRatioLimit = Settings.SeedRatioLimit,
            GlobalGoalUploadKiB = Settings.SeedingGoalUploadKiB,
        };
        manager.PeerConnected += (_, e) => { if (e.Peer.IsSeeder) job.CountSeeder(true); };
        manager.PeerDisconnected += (_, e) => { if (e.Peer.IsSeeder) job.CountSeeder(false); };
        job.Refresh();
        Jobs.Add(job);
        return job;
    }

    /// <summary>DHT and peer exchange stay as the torrent got them when it was added.</summary>
    private TorrentSettings TorrentSettingsOf(SessionRecord record, TorrentSettings? current = null)
    {
        var upload = record.UploadLimitKiB;
        if (record.GoalThrottled && (upload == 0 || Settings.SeedingGoalUploadKiB < upload)) upload = Settings.SeedingGoalUploadKiB;
        return new TorrentSettingsBuilder
        {
            AllowDht = current?.AllowDht ?? Settings.DhtForNewTorrents,
            AllowPeerExchange = current?.AllowPeerExchange ?? Settings.PeerExchange,
            MaximumDownloadRate = record.DownloadLimitKiB * 1024,
            MaximumUploadRate = upload * 1024,
        }.ToSettings();
    }

    private EngineSettings EngineSettingsOf(DateTime now)
    {
        var economy = EconomyActive(now);
        return new EngineSettingsBuilder
        {
            AllowedEncryption = Settings.Encryption switch
            {
                EncryptionMode.Disabled => [EncryptionType.PlainText],
                EncryptionMode.Forced => [EncryptionType.RC4Full, EncryptionType.RC4Header],
                _ => [EncryptionType.RC4Full, EncryptionType.RC4Header, EncryptionType.PlainText],
            },
            AllowLocalPeerDiscovery = Settings.EnableLocalPeerDiscovery,
            AllowPortForwarding = Settings.EnablePortForwarding,
            CacheDirectory = Path.Combine(dataDirectory, "cache"),
            // Port 0 lets the system pick a free port at each start.
            ListenEndPoints = new() { ["ipv4"] = new IPEndPoint(IPAddress.Any, Settings.ListenPort) },
            DhtEndPoint = Settings.EnableDht ? new IPEndPoint(IPAddress.Any, Settings.ListenPort) : null,
            DiskCacheBytes = Settings.DiskCacheMiB * 1024 * 1024,
            MaximumConnections = Settings.MaximumConnections,
            MaximumHalfOpenConnections = Settings.MaximumHalfOpenConnections,
            MaximumDownloadRate = (economy ? Settings.AltDownloadLimitKiB : Settings.DownloadLimitKiB) * 1024,
            MaximumUploadRate = (economy ? Settings.AltUploadLimitKiB : Settings.UploadLimitKiB) * 1024,
        }.ToSettings();
    }

    private async Task SaveAllAsync()
    {
        foreach (var job in Jobs) await SaveAsync(job);
        await WriteAsync(settingsPath, Settings);
    }

    private static string Key(InfoHashes hashes) => (hashes.V1 ?? hashes.V2)!.ToHex();

    private Task SaveAsync(TorrentJob job)
        => WriteAsync(Path.Combine(torrentsDirectory, Key(job.Manager.InfoHashes) + ".json"), job.Record);

    private static async Task<T?> ReadAsync<T>(string path)
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path)) : default;

    /// <summary>Writes through a temporary file, so a crash never leaves half a file.</summary>
    private static async Task WriteAsync<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(path + ".tmp", path, true);
    }
}
