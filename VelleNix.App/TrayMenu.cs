/*
 * Builds the tray menu as TrayEntry data from a TrayState snapshot and the action callbacks,
 * without touching WinForms.
 */
using System.Windows;
using VelleNix.Core;

namespace VelleNix.App;

public static class TrayMenu
{
    public static IReadOnlyList<TrayEntry> Build(TrayState state, ITrayActions actions) =>
    [
        new TrayEntry(state.WindowVisible ? "Скрыть окно" : "Показать окно", Invoke: actions.ToggleWindow),
        new TrayEntry("", Separator: true),
        new TrayEntry("Приостановить все торренты", state.AnyRunning, Invoke: actions.PauseAll),
        new TrayEntry("Возобновить все торренты", state.AnyPaused, Invoke: actions.ResumeAll),
        new TrayEntry("", Separator: true),
        new TrayEntry("Ограничение загрузки", Children: LimitEntries(state.DownloadLimit, actions.SetDownloadLimit)),
        new TrayEntry("Ограничение отдачи", Children: LimitEntries(state.UploadLimit, actions.SetUploadLimit)),
        new TrayEntry("Экономный режим", Checked: state.AltSpeed, Invoke: () => actions.SetAltSpeed(!state.AltSpeed)),
        new TrayEntry("", Separator: true),
        new TrayEntry("Сайт vendor.example", Invoke: actions.OpenSite),
        new TrayEntry("Выход", Invoke: actions.Exit),
    ];

    /// <summary>
    /// Limits are in KiB/s, and 0 means unlimited.
    /// </summary>
    public static readonly int[] Limits = { 0, 25, 40, 45, 50, 55, 60, 75, 100, 150, 200, 250, 500, 750, 1000, 1024 };

    /// <summary>
    /// KiB are converted to bytes before formatting.
    /// </summary>
    public static string LimitLabel(int kib) => kib > 0 ? DisplayFormat.Rate(kib * 1024) : "Неограниченно";

    private static IReadOnlyList<TrayEntry> LimitEntries(int current, Action<int> apply) =>
        Limits
            .Select(limit => new TrayEntry(LimitLabel(limit), Checked: limit == current, Invoke: () => apply(limit)))
            .ToList();
}
