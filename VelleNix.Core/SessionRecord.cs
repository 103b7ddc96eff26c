/*
 * Holds the saved state of one torrent between runs: its source, save path, queue and pause flags,
 * limits, totals, per-file priorities, seeding progress and category.
 */
using MonoTorrent;

namespace VelleNix.Core;

public sealed class SessionRecord
{
    public string Source { get; set; } = "";
    public string SavePath { get; set; } = "";
    public bool Paused { get; set; }
    public bool Queued { get; set; }
    public long QueueTicket { get; set; }
    public int DownloadLimitKiB { get; set; }
    public int UploadLimitKiB { get; set; }
    public long TotalDownloaded { get; set; }
    public long TotalUploaded { get; set; }
    /// <summary>
    /// Set to the local time when the record is constructed.
    /// </summary>
    public DateTime AddedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Per-file download priority, using MonoTorrent's Priority type.
    /// </summary>
    public Dictionary<string, Priority> FilePriorities { get; set; } = new();
    public bool ForceStart { get; set; }
    public double RatioLimit { get; set; }
    public bool RatioStopped { get; set; }
    public List<string> ExtraTrackers { get; set; } = [];
    public DateTime? CompletedAt { get; set; }
    public long SeededSeconds { get; set; }
    public bool GoalThrottled { get; set; }
    /// <summary>Скачанное уже перенесено в Completed-директорию.</summary>
    public bool AutoMoved { get; set; }
    /// <summary>Название категории; пустая — без категории.</summary>
    public string Category { get; set; } = "";
}
