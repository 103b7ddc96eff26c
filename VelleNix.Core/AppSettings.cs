/*
 * Holds the application's settings as one mutable object whose defaults come from property
 * initializers. SpeedSchedule reads the alternate-limit schedule fields. TrafficLedger reads the
 * traffic counters and rewrites them in place. Clone returns a memberwise copy; apart from
 * Encryption, every member is a value type or a string.
 */
namespace VelleNix.Core;

public sealed class AppSettings
{
    /// <summary>
    /// The default download folder is the VelleNix folder inside Downloads under the user profile.
    /// </summary>
    public string DownloadDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "VelleNix");
    public int DownloadLimitKiB { get; set; }
    public int UploadLimitKiB { get; set; }
    public bool DarkTheme { get; set; }

    public int MaxActiveDownloads { get; set; }
    public int MaxActiveSeeds { get; set; }
    public bool EnablePortForwarding { get; set; }
    public int ListenPort { get; set; }
    public int MaximumConnections { get; set; } = 100;
    public int MaximumHalfOpenConnections { get; set; } = 8;
    public int DiskCacheMiB { get; set; } = 16;
    public bool EnableDht { get; set; } = true;
    public bool EnableLocalPeerDiscovery { get; set; } = true;
    public EncryptionMode Encryption { get; set; } = EncryptionMode.Enabled;
    public bool DhtForNewTorrents { get; set; } = true;
    public bool PeerExchange { get; set; } = true;

    /// <summary>Возобновлять торренты после перезапуска.</summary>
    public bool ResumeOnStartup { get; set; } = true;

    /// <summary>Лимиты — те, что можно переключать одним щелчком, не трогая основные.</summary>
    public bool AltSpeedLimits { get; set; }
    public bool SpeedScheduleEnabled { get; set; }
    /// <summary>
    /// Alternate limits, used while AltSpeedLimits is on or SpeedSchedule.IsActive reports the
    /// window as open.
    /// </summary>
    public int AltDownloadLimitKiB { get; set; } = 1024;
    public int AltUploadLimitKiB { get; set; } = 1024;
    /// <summary>«ЧЧ:мм»; начало = конец — окно выключено.</summary>
    public string ScheduleStart { get; set; } = "00:00";
    public string ScheduleEnd { get; set; } = "00:00";
    /// <summary>Маска по дням, Пн = бит 0.</summary>
    public int ScheduleDays { get; set; } = 0b1111111;

    public double SeedRatioLimit { get; set; }
    public bool StartPausedByDefault { get; set; }
    public int MinFreeSpaceMiB { get; set; }

    public bool StartMinimized { get; set; }
    public string ExtraColumns { get; set; } = "";
    public bool CloseToTray { get; set; } = true;

    public bool NotifyOnCompletion { get; set; } = true;

    public bool PreventSleepWhileDownloading { get; set; }
    public bool AssociateTorrentFiles { get; set; }
    public bool AssociateMagnetLinks { get; set; }
    public bool RecheckAssociationOnStartup { get; set; } = true;
    public int MaxActiveTotal { get; set; }
    public bool SeedingHasPriority { get; set; }
    public int MinSeedingMinutes { get; set; }
    public int MinConnectedSeeds { get; set; }
    public int SeedingGoalUploadKiB { get; set; }
    /// <summary>
    /// A value of zero or below turns off TrafficLedger.OverLimit. A TrafficPeriodDays value of
    /// zero or below falls back to 31 days.
    /// </summary>
    public int TrafficLimitMiB { get; set; }
    public int TrafficPeriodDays { get; set; } = 31;
    /// <summary>
    /// Matches TrafficLedger's constants: 0 counts both directions, 1 counts upload only, 2 counts
    /// download only; any other value counts both.
    /// </summary>
    public int TrafficDirection { get; set; }
    /// <summary>С какого момента ведётся учёт.</summary>
    public DateTime TrafficSince { get; set; }
    public long TrafficDownloaded { get; set; }
    public long TrafficUploaded { get; set; }

    public bool WatchFolderEnabled { get; set; }
    public string WatchFolderPath { get; set; } = "";

    public bool MoveCompletedEnabled { get; set; }

    public string MoveCompletedDirectory { get; set; } = "";
    /// <summary>
    /// A shallow copy; changes to the copy's properties leave this instance as it was.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
