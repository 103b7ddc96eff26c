/*
 * Decides whether the alternate speed limits apply at a given moment, based on the day mask and
 * the start and end times.
 */
namespace VelleNix.Core;

public static class SpeedSchedule
{
    public static bool IsActive(AppSettings settings, DateTime now)
    {
        if (!settings.SpeedScheduleEnabled || !IsActiveOnDay(settings.ScheduleDays, now.DayOfWeek)) return false;
        if (!TryParse(settings.ScheduleStart, out var start) || !TryParse(settings.ScheduleEnd, out var end))
            return false;
        if (start == end) return false;
        var minute = now.Hour * 60 + now.Minute;
        // A window whose start is after its end wraps past midnight. For 22:00–06:00, 23:30 (1410)
        // is inside, while 07:00 (420) is outside.
        return start < end ? minute >= start && minute < end : minute >= start || minute < end;
    }

    /// <summary>
    /// Shifts DayOfWeek so Monday is bit 0: Monday gives (1+6)%7 = 0, and Sunday gives (0+6)%7 = 6.
    /// </summary>
    public static bool IsActiveOnDay(int mask, DayOfWeek day) => (mask >> ((int)day + 6) % 7 & 1) != 0;

    public static bool TryParse(string value, out int minuteOfDay)
    {
        minuteOfDay = -1;
        var parts = value.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var hour) || !int.TryParse(parts[1], out var minute))
            return false;
        // "7:5" is accepted as 07:05; any other form or an out-of-range value fails and returns
        // -1.
        if (hour is < 0 or > 23 || minute is < 0 or > 59) return false;
        minuteOfDay = hour * 60 + minute;
        return true;
    }
}
