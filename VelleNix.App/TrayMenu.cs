using System.Windows;
using VelleNix.Core;

namespace VelleNix.App;

/// <summary>
/// Builds the tray context menu as a flat list of entries; it is rebuilt from a state snapshot, so
/// labels and checks reflect the moment of building.
/// </summary>
public static class TrayMenu
{
    /// <summary>
    /// Entries with an empty label and the fourth flag set act as separators; the second flag
    /// enables an entry and the third marks it checked.
    /// </summary>
    public static IReadOnlyList<TrayEntry> Build(TrayState state, ITrayActions actions) =>
    [
        new TrayEntry(state.WindowVisible ? "Скрыть окно" : "Показать окно", true, false, false, actions.ToggleWindow),
        new TrayEntry("", true, false, true, null),
        new TrayEntry("Приостановить все торренты", state.AnyRunning, false, false, actions.PauseAll),
        new TrayEntry("Возобновить все торренты", state.AnyPaused, false, false, actions.ResumeAll),
        new TrayEntry("", true, false, true, null),
        new TrayEntry("Ограничение загрузки", true, false, false, null, LimitEntries(state.DownloadLimit, actions.SetDownloadLimit)),
        new TrayEntry("Ограничение отдачи", true, false, false, null, LimitEntries(state.UploadLimit, actions.SetUploadLimit)),
        new TrayEntry("Экономный режим", true, state.AltSpeed, false, () => actions.SetAltSpeed(!state.AltSpeed)),
        new TrayEntry("", true, false, true, null),
        new TrayEntry("Сайт vendor.example", true, false, false, actions.OpenSite),
        new TrayEntry("Выход", true, false, false, actions.Exit),
    ];

    /// <summary>
    /// Values are in KiB/s; 0 means no limit, and 1024 is exactly 1 MiB/s.
    /// </summary>
    public static readonly int[] Limits = { 0, 25, 40, 45, 50, 55, 60, 75, 100, 150, 200, 250, 500, 750, 1000, 1024 };

    /// <summary>
    /// Converts KiB to bytes before formatting, e.g. 25 becomes 25600 bytes per second.
    /// </summary>
    public static string LimitLabel(int kib) => kib > 0 ? DisplayFormat.Rate(kib * 1024) : "Неограниченно";

    /// <summary>
    /// Only the entry equal to the current limit is checked; a limit not in Limits leaves none
    /// checked.
    /// </summary>
    private static IReadOnlyList<TrayEntry> LimitEntries(int current, Action<int> apply) =>
        Limits
            .Select(limit => new TrayEntry(
                LimitLabel(limit), true, limit == current, false, () => apply(limit)))
            .ToList();
}
