/*
 * Keeps a running traffic total for each period in AppSettings, with an optional limit. Roll must
 * run before the counters are used, so that a first or expired period starts over. Counted follows
 * TrafficDirection, and OverLimit, Summary and History build on it for checks and display.
 */
namespace VelleNix.Core;

public static class TrafficLedger
{
    public const int BothDirections = 0;
    public const int UploadedOnly = 1;
    public const int DownloadedOnly = 2;

    public static int PeriodDays(AppSettings settings)
        => settings.TrafficPeriodDays > 0 ? settings.TrafficPeriodDays : 31;

    /// <summary>Период прошёл — обнулить; ежеминутное опрашивание никогда не переносит срок.</summary>
    public static bool Roll(AppSettings settings, DateTime now)
    {
        // The first call, when TrafficSince is unset, starts a period and returns true, just as a
        // reset would.
        if (settings.TrafficSince == default) { settings.TrafficSince = now; settings.TrafficDownloaded = 0; settings.TrafficUploaded = 0; return true; }
        if (now - settings.TrafficSince < TimeSpan.FromDays(PeriodDays(settings))) return false;
        // The new period starts at now, not at the old end date.
        Reset(settings, now);
        return true;
    }

    public static void Reset(AppSettings settings, DateTime now)
    { settings.TrafficSince = now; settings.TrafficDownloaded = 0; settings.TrafficUploaded = 0; }

    public static long Counted(AppSettings settings) => settings.TrafficDirection switch
    { UploadedOnly => settings.TrafficUploaded, DownloadedOnly => settings.TrafficDownloaded, _ => settings.TrafficUploaded + settings.TrafficDownloaded };

    public static bool OverLimit(AppSettings settings)
        => settings.TrafficLimitMiB > 0 && Counted(settings) >= settings.TrafficLimitMiB * 1024L * 1024;

    public static string DirectionText(AppSettings settings) => settings.TrafficDirection switch
    { UploadedOnly => "только отдача", DownloadedOnly => "только загрузка", _ => "отдача + загрузка" };

    public static string Summary(AppSettings settings, DateTime now)
    {
        var counted = DisplayFormat.Bytes(Counted(settings));
        // Rounds the remaining days up. For example, 20.5 days left shows as 21, and an overdue
        // period shows as 0.
        var days = Math.Max(0, (int)Math.Ceiling((settings.TrafficSince.AddDays(PeriodDays(settings)) - now).TotalDays));
        return settings.TrafficLimitMiB > 0
            ? $"Трафик за период: {counted} из {DisplayFormat.Bytes((long)settings.TrafficLimitMiB * 1024 * 1024)} · {DirectionText(settings)} · осталось {days} дн."
            : $"За период ({PeriodDays(settings)} дн.): {counted} · {DirectionText(settings)}";
    }

    public static string History(AppSettings settings)
        => $"Отдано: {DisplayFormat.Bytes(settings.TrafficUploaded)} "
         + $"· Загружено: {DisplayFormat.Bytes(settings.TrafficDownloaded)} · всего {DisplayFormat.Bytes(settings.TrafficUploaded + settings.TrafficDownloaded)}";
}
