/*
 * Turns byte counts, rates and second counts into short Russian display strings.
 */
namespace VelleNix.Core;

public static class DisplayFormat
{
    public static string Bytes(double bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        var u = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches ТБ; for example, 1536
        // becomes "1,5 КБ" or "1.5 КБ", depending on culture.
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        return $"{bytes:0.#} {units[u]}";
    }

    public static string Rate(double bytes) => Bytes(bytes) + "/с";

    public static string Duration(long seconds)
    {
        if (seconds <= 0) return "—";
        var t = TimeSpan.FromSeconds(seconds);
        // For example, 90061 seconds gives "1 дн. 1 ч"; the smaller parts are dropped.
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} дн. {t.Hours} ч";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} мин";
        return $"{t.Seconds} с";
    }

    public static string Remaining(double bytes, double speed)
    {
        if (bytes <= 0) return "Готово";
        if (speed <= 0) return "—";
        var seconds = bytes / speed;
        // The estimate is capped at 99 days. For example, 1000 bytes left at 10 bytes per second
        // is 100 s, shown as "1 мин 40 с".
        if (seconds > 99 * 86400) return "> 99 дн.";
        var t = TimeSpan.FromSeconds(seconds);
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} дн. {t.Hours} ч";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} мин {t.Seconds} с";
        return $"{t.Seconds} с";
    }
}
