/*
 * Wraps a MonoTorrent manager and its persisted session record as one bindable item and computes
 * every displayed text, flag and number on demand from live manager state and the record. Most
 * properties are computed getters, so they stay current only because Refresh and ReplacePeers
 * raise PropertyChanged with an empty name, which makes bindings re-read all of them. Refresh
 * rebuilds file rows only when the file count changes and tracker rows only when their content
 * changes. CaptureTotals turns the monitor's byte counters into deltas and adds them to the
 * record's lifetime totals.
 */
using System.ComponentModel;
using MonoTorrent;
using MonoTorrent.Client;

namespace VelleNix.Core;

public sealed class TorrentJob(TorrentManager manager, SessionRecord record) : INotifyPropertyChanged
{
    /// <summary>
    /// Starts at -1 so the first Refresh always builds the file rows, even for a torrent with zero
    /// files, because 0 differs from -1.
    /// </summary>
    private int fileCount = -1;
    /// <summary>
    /// Monitor counters seen at the previous CaptureTotals call; only the growth since then is
    /// added to the record.
    /// </summary>
    private long lastDownloaded;
    private long lastUploaded;

    internal Task? CheckTask { get; set; }
    internal bool Rechecking { get; set; }
    internal bool PeersBusy { get; set; }
    public bool SpaceBlocked { get; internal set; }
    /// <summary>Торрент приостановлен лимитом трафика провайдера, а не пользователем.</summary>
    public bool TrafficBlocked { get; internal set; }
    /// <summary>Сколько подключённых пиров уже являются сидами (есть все куски) — авторитетно, по битфилдам.</summary>
    public int ConnectedSeeds { get; private set; }
    internal DateTime SeedingSampleAt { get; set; }

    /// <summary>Подсчёт сидов среди подключённых (точно по битфилду пира), обновляется при подключении/отключении.</summary>
    public void CountSeeder(bool connected)
    {
        // Clamped at zero so an extra disconnect cannot push the count negative: a count of 0 with
        // connected=false stays 0.
        ConnectedSeeds = Math.Max(0, ConnectedSeeds + (connected ? 1 : -1));
    }
    public string SeededText => DisplayFormat.Duration(Record.SeededSeconds);
    /// <summary>
    /// Holds the manager's completion state at construction; it can be overwritten internally
    /// afterwards.
    /// </summary>
    internal bool WasComplete { get; set; } = manager.Complete;
    public bool IsForced => Record.ForceStart;
    public TorrentManager Manager { get; } = manager;
    public SessionRecord Record { get; } = record;
    public event PropertyChangedEventHandler? PropertyChanged;
    public string LocalError { get; set; } = "";
    public string Warning { get; internal set; } = "";
    /// <summary>
    /// Falls back from the torrent's name to the magnet link's name, then to a placeholder while
    /// metadata is still missing.
    /// </summary>
    public string Name => Manager.Torrent?.Name ?? Manager.MagnetLink.Name ?? "Получение имени торрента…";
    public string SavePath => Record.SavePath;
    public bool HasMetadata => Manager.HasMetadata;
    public int PieceTotal => HasMetadata ? Manager.Bitfield.Length : 0;
    public bool PieceDone(int index)
    {
        // Any index outside the bitfield, or any index before metadata exists, returns false
        // instead of throwing.
        return HasMetadata && index >= 0 && index < Manager.Bitfield.Length && Manager.Bitfield[index];
    }
    public double PiecePercent => HasMetadata ? Manager.Bitfield.PercentComplete : 0;
    public ReadOnlyBitField? PiecesBits => HasMetadata ? Manager.Bitfield : null;
    public double Progress => Manager.PartialProgress;
    /// <summary>
    /// Requires at least one selected file, because All over an empty set would be true and would
    /// mark a torrent with every file deselected as complete.
    /// </summary>
    public bool IsComplete => HasMetadata
        && Manager.Files.Any(f => f.Priority != Priority.DoNotDownload)
        && Manager.Files.Where(f => f.Priority != Priority.DoNotDownload).All(f => f.BitField.AllTrue);
    public bool IsPaused => Record.Paused;
    /// <summary>
    /// Counts as queued only while also paused; a queued flag on a running record is ignored here.
    /// </summary>
    public bool IsQueued => Record.Queued && Record.Paused;
    /// <summary>
    /// True either from this item's own recheck flag or while the manager is hashing or paused
    /// mid-hash.
    /// </summary>
    public bool IsChecking => Rechecking || Manager.State is TorrentState.Hashing or TorrentState.HashingPaused;
    public bool HasError => Manager.State == TorrentState.Error || LocalError.Length > 0;
    public long DownloadRate => Manager.Monitor.DownloadRate;
    public long UploadRate => Manager.Monitor.UploadRate;
    public int PeerCount => Manager.OpenConnections;
    public long SelectedSize => Manager.Files
        .Where(f => f.Priority != Priority.DoNotDownload)
        .Sum(f => f.Length);
    public string DownloadText => DisplayFormat.Rate(DownloadRate);
    public string UploadText => DisplayFormat.Rate(UploadRate);
    /// <summary>
    /// With 5 open connections and 12 known peers this yields "5 (12)"; with no known peers it
    /// yields just "5".
    /// </summary>
    public string PeersText => Manager.Peers.Available > 0
        ? $"{PeerCount} ({Manager.Peers.Available})"
        : PeerCount.ToString();
    public long TotalDownloaded => Record.TotalDownloaded;
    public long TotalUploaded => Record.TotalUploaded;
    /// <summary>
    /// Zero when nothing was downloaded, which avoids dividing by zero; 300 uploaded over 200
    /// downloaded gives 1.5.
    /// </summary>
    public double RatioValue => TotalDownloaded > 0 ? (double)TotalUploaded / TotalDownloaded : 0;
    public string RatioText => TotalDownloaded > 0 ? $"{RatioValue:0.00}" : "—";
    public string TotalsText => $"↓ {DisplayFormat.Bytes(TotalDownloaded)} · ↑ {DisplayFormat.Bytes(TotalUploaded)} · рейтинг {RatioText}";
    /// <summary>Общий порог раздачи (обновляется из настроек).</summary>
    public double GlobalRatioLimit { get; internal set; }
    public int GlobalGoalUploadKiB { get; internal set; }

    /// <summary>Личный порог, если задан, иначе общий из настроек.</summary>
    public double AppliedRatioLimit => Record.RatioLimit > 0 ? Record.RatioLimit : GlobalRatioLimit;

    /// <summary>
    /// Limit 2.0 with 100 downloaded and 200 uploaded gives a ratio of 2.0, which reaches the
    /// limit, so this is true; nothing downloaded never counts as hit.
    /// </summary>
    public bool SeedLimitHit => AppliedRatioLimit > 0 && TotalDownloaded > 0 && RatioValue >= AppliedRatioLimit;

    public string SeedingLimitText
    {
        get
        {
            if (AppliedRatioLimit <= 0)
                return "Раздача: без ограничения рейтинга";

            var origin = Record.RatioLimit > 0 ? "личный порог" : "общий порог";
            // A positive goal, converted from KiB to bytes by ×1024, means the text describes
            // throttled upload; otherwise it describes a pause at the limit.
            return GlobalGoalUploadKiB > 0
                ? $"Раздача: при рейтинге ≥ {AppliedRatioLimit:0.##} ({origin}) отдача урезается до {DisplayFormat.Rate(GlobalGoalUploadKiB * 1024.0)}"
                : $"Раздача: пауза при рейтинге ≥ {AppliedRatioLimit:0.##} ({origin})";
        }
    }
    public string Category => Record.Category;
    public bool HasCategory => Record.Category.Length > 0;
    public string RowToolTip => $"{Name}\n{StateText}\nСохранено: {SavePath}";
    public string ReceivedText => TotalDownloaded > 0 ? DisplayFormat.Bytes(TotalDownloaded) : "—";
    public DateTime AddedAt => Record.AddedAt;
    public DateTime? CompletedAt => Record.CompletedAt;
    public string AddedText => Record.AddedAt.ToString("dd.MM.yyyy HH:mm");
    public string CompletedText => Record.CompletedAt?.ToString("dd.MM.yyyy HH:mm") ?? "—";
    /// <summary>
    /// The default date is treated as absent; UTC values are shown in local time and other kinds
    /// are formatted unchanged.
    /// </summary>
    public string CreatedText =>
        HasMetadata && Manager.Torrent!.CreationDate is { } created && created != default
            ? (created.Kind == DateTimeKind.Utc ? created.ToLocalTime() : created).ToString("dd.MM.yyyy HH:mm")
            : "—";
    /// <summary>
    /// Shows a dash only when both limits are zero; if just one is zero, that side reads "без".
    /// </summary>
    public string SpeedLimitsText
        => Record.DownloadLimitKiB is 0 && Record.UploadLimitKiB is 0
            ? "—"
            : "↓ " + LimitPart(Record.DownloadLimitKiB) + " · ↑ " + LimitPart(Record.UploadLimitKiB);
    public string StateIcon
    {
        get
        {
            // The checks run in priority order: error over checking, queued over paused (every
            // queued item is also paused), paused over complete.
            if (HasError)
                return "\uEA39";
            if (IsChecking)
                return "\uE73E";
            if (IsQueued)
                return "\uE8B7";
            if (IsPaused)
                return "\uE769";
            if (IsComplete)
                return "\uE898";
            return Manager.State == TorrentState.Metadata ? "\uE72C" : "\uE896";
        }
    }
    public string StateTone
    {
        get
        {
            // Follows the same priority order as StateIcon, with checking and queued sharing one
            // tone.
            if (HasError)
                return "error";
            if (IsChecking || IsQueued)
                return "idle";
            if (IsPaused)
                return "paused";
            return IsComplete ? "seeding" : "active";
        }
    }

    public string LimitText
        => Record.DownloadLimitKiB is 0 && Record.UploadLimitKiB is 0
            ? "Скорость: без личных лимитов"
            : $"Скорость: {LimitPart(Record.DownloadLimitKiB)} вниз · {LimitPart(Record.UploadLimitKiB)} вверх";
    private static string LimitPart(int kiB)
        => kiB is 0 ? "без" : DisplayFormat.Rate(kiB * 1024.0);
    /// <summary>
    /// When part of the torrent is deselected, the selected size is followed by " из " and the full
    /// size; the suffix is dropped when both sizes are equal.
    /// </summary>
    public string SizeText => HasMetadata
        ? DisplayFormat.Bytes(SelectedSize) + (SelectedSize == Manager.Torrent!.Size
            ? string.Empty
            : " из " + DisplayFormat.Bytes(Manager.Torrent.Size))
        : "Размер уточняется";
    public string ProgressText => HasMetadata
        ? $"{Progress:0.0}%"
        : "Ожидание метаданных";
    /// <summary>
    /// Sums each selected file's length minus its downloaded bytes, so deselected files never count
    /// toward the ETA.
    /// </summary>
    public long RemainingBytes => HasMetadata
        ? Manager.Files
            .Where(f => f.Priority != Priority.DoNotDownload)
            .Sum(f => f.Length - f.BytesDownloaded())
        : 0;
    public string EtaText => HasMetadata
        ? DisplayFormat.Remaining(RemainingBytes, IsPaused ? 0 : DownloadRate)
        : "—";
    /// <summary>
    /// The local error takes precedence over the manager's error; with neither set the result is
    /// empty.
    /// </summary>
    public string ErrorText => LocalError.Length > 0
        ? LocalError
        : Manager.Error?.Exception.Message ?? "";
    public string DetailText => HasMetadata
        ? $"Файлов: {Manager.Files.Count} · выбрано: {Manager.Files.Count(f => f.Priority != Priority.DoNotDownload)}\nДобавлено: {Record.AddedAt:dd.MM.yyyy HH:mm}"
        : "Получаем список файлов от пиров. Если их нет, потребуется подождать.";
    /// <summary>Магнет-ссылка, воспроизводящая раздачу (для проверки и копирования).</summary>
    public string MagnetUri
    {
        get
        {
            var parts = new List<string>();
            // Adds a v1 and/or v2 hash entry as available, then the percent-escaped name and every
            // tracker URL, joined with '&'.
            if (Manager.InfoHashes.V1 is not null)
                parts.Add("xt=urn:btih:" + Manager.InfoHashes.V1.ToHex());
            if (Manager.InfoHashes.V2 is not null)
                parts.Add("xt=urn:btmh:1220" + Manager.InfoHashes.V2.ToHex());
            var displayName = Manager.Torrent?.Name ?? Manager.MagnetLink.Name;
            if (!string.IsNullOrEmpty(displayName))
                parts.Add("dn=" + Uri.EscapeDataString(displayName));
            parts.AddRange(Manager.MagnetLink.AnnounceUrls.Select(url => "tr=" + Uri.EscapeDataString(url)));
            return "magnet:?" + string.Join("&", parts);
        }
    }
    public IReadOnlyList<TorrentFileRow> Files { get; private set; } = [];
    public IReadOnlyList<TrackerRow> Trackers { get; private set; } = [];
    public IReadOnlyList<PeerRow> Peers { get; private set; } = [];
    public bool HasTrackers => Trackers.Count > 0;
    public string TrackerSummary => HasTrackers
        ? $"Трекеров: {Trackers.Count} · активных: {Trackers.Count(t => t.Active)}"
        : "Трекеров нет — пиры ищутся через DHT и локальное обнаружение.";
    /// <summary>
    /// Seeds and leeches are counted by matching the direction text that ReplacePeers writes into
    /// each row.
    /// </summary>
    public string PeerSummary => $"Соединений: {Peers.Count} · сидов: {Peers.Count(p => p.Direction == "сид")} · личей: {Peers.Count(p => p.Direction == "лич")}";
    public string Status
    {
        get
        {
            if (HasError) return "Ошибка";
            if (IsChecking) return "Проверка файлов";
            // Lack of space is checked before the traffic limit, so a torrent blocked by both
            // shows the space reason.
            if (IsQueued)
                return SpaceBlocked ? "В очереди · нет места"
                    : TrafficBlocked ? "В очереди · лимит трафика"
                    : "В очереди";
            // The ratio-limit label is shown only when the record was stopped by the ratio and the
            // download is complete.
            if (IsPaused) return Record.RatioStopped && IsComplete ? "На паузе · лимит раздачи" : "На паузе";
            if (IsComplete) return "Раздаётся";
            // Reached only for running items that are not complete; Downloading with zero open
            // connections is shown as peer search.
            return Manager.State switch
            {
                TorrentState.Downloading => PeerCount == 0 ? "Поиск пиров" : "Скачивается",
                TorrentState.Seeding => "Раздаётся",
                TorrentState.Metadata => "Получение метаданных",
                TorrentState.Starting => "Запуск",
                TorrentState.Stopping => "Остановка",
                TorrentState.FetchingHashes => "Получение хешей",
                TorrentState.Paused => "На паузе",
                _ => "Ожидание",
            };
        }
    }
    // Для компактной строки, где паузы видны только по иконке: подписываем
    // прогресс в Скачивании, чтобы цифра точно относилась к этому файлу.
    public string StateText => HasMetadata && !IsComplete && (IsPaused || Manager.State == TorrentState.Downloading)
        ? $"{Status} {Progress:0.#}%"
        : Status;
    public string InfoText
    {
        get
        {
            // Without metadata the details are replaced by a single explanatory line, since file
            // counts and sizes are unknown.
            if (!HasMetadata)
                return "Метаданные ещё не получены: имя, размер и состав файлов появятся, как только пиры пришлют торрент.";

            return $"Путь: {SavePath}\n" +
                $"Размер выбранного: {SizeText}\n" +
                $"Файлов: {Manager.Files.Count} · выбрано: {Manager.Files.Count(f => f.Priority != Priority.DoNotDownload)}\n" +
                $"Добавлено: {Record.AddedAt:dd.MM.yyyy HH:mm}\n" +
                $"Скачано всего: {DisplayFormat.Bytes(TotalDownloaded)} · отдано: {DisplayFormat.Bytes(TotalUploaded)} · рейтинг {RatioText}\n" +
                (Record.SeededSeconds > 0 ? "Раздаётся без паузы: " + SeededText + "\n" : "") +
                LimitText + "\n" + SeedingLimitText +
                "\nХеш: " + (Manager.InfoHashes.V1?.ToHex() ?? Manager.InfoHashes.V2?.ToHex() ?? "неизвестен") +
                (ErrorText.Length > 0 ? "\nОшибка: " + ErrorText : "");
        }
    }
    internal void CaptureTotals()
    {
        // Example: previous 1000, now 1500 adds 500; if the counter restarted and now reads 200,
        // fewer than 1000, all 200 bytes since the restart are added.
        var downloaded = Manager.Monitor.DataBytesReceived;
        var uploaded = Manager.Monitor.DataBytesSent;
        // Счётчик байт монитора может начаться с нуля заново;
        // тогда засчитываем всё, что набрано после сброса.
        Record.TotalDownloaded += downloaded < lastDownloaded ? downloaded : downloaded - lastDownloaded;
        Record.TotalUploaded += uploaded < lastUploaded ? uploaded : uploaded - lastUploaded;
        // Storing the current readings makes the next call add only bytes gathered after this one.
        lastDownloaded = downloaded;
        lastUploaded = uploaded;
    }

    /// <summary>
    /// Clears the recheck flag and drops the task reference; the task itself is not cancelled or
    /// awaited here.
    /// </summary>
    internal void AbortCheck()
    {
        Rechecking = false;
        CheckTask = null;
    }

    public void Refresh()
    {
        // Rows are rebuilt only when the file count changes; otherwise the existing rows are
        // refreshed in place below.
        if (fileCount != Manager.Files.Count)
        {
            Files = Manager.Files.Select(f => new TorrentFileRow(f)).ToArray();
            fileCount = Manager.Files.Count;
        }

        // Flattens all tiers into one list; the status is matched by its enum name, unknown names
        // pass through unchanged, and a tracker is active when it is its tier's active tracker by
        // reference.
        var trackers = Manager.TrackerManager.Tiers
            .SelectMany(tier => tier.Trackers, (tier, tracker) => new
            {
                Url = tracker.Uri?.ToString() ?? "неизвестный адрес",
                Status = tracker.Status.ToString() switch
                {
                    "Ok" => "Работает",
                    "Connecting" => "Подключение",
                    "Offline" => "Недоступен",
                    "InvalidResponse" => "Неверный ответ",
                    "Unknown" => "Анонс не выполнялся",
                    var value => value,
                },
                Message = tracker.FailureMessage ?? tracker.WarningMessage ?? "",
                Active = ReferenceEquals(tier.ActiveTracker, tracker),
            })
            .Select(t => new TrackerRow(t.Url, t.Status, t.Message, t.Active))
            .ToArray();
        // The new rows are compared element by element with the current list, so the Trackers
        // reference changes only when something differs.
        if (!trackers.SequenceEqual(Trackers))
            Trackers = trackers;

        foreach (var file in Files)
            file.Refresh();

        // An empty property name signals that all properties changed, so bindings re-read every
        // computed value at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }

    internal void ReplacePeers(IReadOnlyList<PeerId> peers)
    {
        // Peers are ordered by combined download and upload rate, fastest first, and rates are
        // formatted once when this snapshot is taken.
        Peers = peers.OrderByDescending(p => p.Monitor.DownloadRate + p.Monitor.UploadRate)
            .Select(p => new PeerRow(
                p.Uri?.ToString() ?? "адрес неизвестен",
                p.ClientApp.Client.ToString(),
                p.IsSeeder ? "сид" : "лич",
                DisplayFormat.Rate(p.Monitor.DownloadRate),
                DisplayFormat.Rate(p.Monitor.UploadRate),
                $"{p.BitField.PercentComplete:0.0}%"))
            .ToArray();
        // Raises the all-properties notification so the peer list and PeerSummary are re-read
        // together.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }
}
