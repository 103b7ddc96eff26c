/*
 * Connects the WPF main window to a TorrentService. The job list is shown through the collection's
 * default view, filtered by whichever sidebar row is selected, and every sidebar row carries a
 * live count. UpdateView recomputes those rows and counts after each action and each tick. Service
 * calls made from commands go through RunAsync, and setting changes from the tray, the economy
 * button and the columns menu go through SaveSetting. Closing the window runs in two passes,
 * controlled by the exiting and closed flags.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using VelleNix.App.Themes;
using VelleNix.App.Views;
using VelleNix.Core;

namespace VelleNix.App;

/// <summary>
/// The program's main screen: a view over the service. Each command opens its dialog with the
/// service's method as the callback; a one-second timer runs the service's tick and refreshes the
/// counts, the details and the graph. It is also what the tray acts on.
/// </summary>
public partial class MainWindow : Window, ITrayActions
{
    private readonly TorrentService service;
    /// <summary>
    /// Built from the saved list of extra columns. The menu checks and the column widths below both
    /// read from it.
    /// </summary>
    private readonly ColumnLayout columns;
    /// <summary>
    /// The fixed rows come first, and other code depends on their positions: filters[0] is "all",
    /// the fallback row, and filters[1] is "downloading", whose count drives the sleep guard.
    /// Category rows are appended later with a name of ":" plus the category.
    /// </summary>
    private readonly ObservableCollection<CategoryRow> filters =
    [
        new("all", "Все", "\uE8FD"),
        new("downloading", "Скачиваются", "\uE896"),
        new("seeding", "Раздаются", "\uE898"),
        new("paused", "На паузе", "\uE769"),
        new("queued", "В очереди", "\uE8B7"),
        new("completed", "Завершённые", "\uE73E"),
        new("errors", "С ошибками", "\uEA39"),
    ];
    private readonly ICollectionView view;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TrayIcon tray;
    /// <summary>
    /// The selected row. The view's filter reads this field on every Refresh, so switching filters
    /// means reassigning it and refreshing.
    /// </summary>
    private CategoryRow filter;
    /// <summary>
    /// Set only by Exit, so that OnClosing shuts down instead of hiding to the tray.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// Set once shutdown has run, so any later close passes straight through OnClosing.
    /// </summary>
    private bool closed;

    public MainWindow(TorrentService service)
    {
        this.service = service;
        ThemeManager.Apply(service.Settings.DarkTheme);
        InitializeComponent();
        // UpdateCaption runs at SourceInitialized, the first point at which the window has a
        // native handle.
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);

        columns = new ColumnLayout(service.Settings.ExtraColumns);
        // Each optional column's Width is bound by property name to the ColumnLayout instance, so
        // the column follows whatever width that property reports.
        foreach (var (column, cell) in new[] {
            (SavedColumn, nameof(ColumnLayout.SavedCell)), (ReceivedColumn, nameof(ColumnLayout.ReceivedCell)),
            (AddedColumn, nameof(ColumnLayout.AddedCell)), (CompletedColumn, nameof(ColumnLayout.CompletedCell)),
            (CreatedColumn, nameof(ColumnLayout.CreatedCell)), (PeersColumn, nameof(ColumnLayout.PeersCell)),
            (RatioColumn, nameof(ColumnLayout.RatioCell)), (LimitsColumn, nameof(ColumnLayout.LimitsCell)) })
            BindingOperations.SetBinding(column, GridViewColumn.WidthProperty, new Binding(cell) { Source = columns });
        // Every item in ColumnsMenu must carry its column key as a string Tag; the cast throws
        // otherwise.
        foreach (MenuItem item in ColumnsMenu.Items)
            item.IsChecked = columns.IsShown((string)item.Tag);

        filter = filters[0];
        view = CollectionViewSource.GetDefaultView(service.Jobs);
        view.Filter = item => Matches((TorrentJob)item, filter.Name);
        TorrentList.ItemsSource = view;
        FilterList.ItemsSource = filters;
        FilterList.SelectedItem = filter;

        // TrayState is built through a callback each time the tray asks for it, so it reflects the
        // window's visibility, the paused and running jobs, and the limits at that moment.
        tray = new TrayIcon(() => new TrayState(IsVisible, service.Jobs.Any(j => !j.IsPaused), service.Jobs.Any(j => j.IsPaused),
            service.Settings.AltSpeedLimits, service.Settings.DownloadLimitKiB, service.Settings.UploadLimitKiB), this);
        tray.OpenRequested += (_, _) => ShowFromTray();
        // The notification setting is read on each completion, so changing it takes effect without
        // resubscribing.
        service.Completed += job =>
        {
            if (service.Settings.NotifyOnCompletion) tray.ShowHint("Загрузка завершена", job.Name);
        };
        timer.Tick += Timer_Tick;
        timer.Start();
        // Fills the counts and status at once instead of waiting a second for the first tick.
        UpdateView();
        // Runs once the window is shown, or at once when the program starts in the tray.
        Dispatcher.InvokeAsync(StartupChecks, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Null when nothing is selected; every per-torrent command returns early in that case.
    /// </summary>
    private TorrentJob? Selected => TorrentList.SelectedItem as TorrentJob;

    /// <summary>Dialogs are owned by the window only while it is on screen.</summary>
    private T Owned<T>(T dialog) where T : Window
    {
        // WPF refuses an Owner that has never been shown, which is the case when the program
        // starts in the tray.
        if (IsVisible) dialog.Owner = this;
        return dialog;
    }

    /// <summary>
    /// The fixed names test job state, and any other name is a category row whose leading ':' is
    /// cut off. For example, ":Movies" matches jobs whose Category is "Movies". Queued jobs appear
    /// under their own row and not under "paused".
    /// </summary>
    private static bool Matches(TorrentJob job, string filter) => filter switch
    {
        "downloading" => !job.IsPaused && !job.IsComplete && !job.HasError,
        "seeding" => !job.IsPaused && job.IsComplete,
        "paused" => job.IsPaused && !job.IsQueued,
        "queued" => job.IsQueued,
        "completed" => job.IsComplete,
        "errors" => job.HasError,
        "all" => true,
        _ => job.Category == filter[1..],
    };

    /// <summary>Runs a service call and shows its failure, whose message is already for the user.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Every exception is caught, so the async void handlers that call this never pass an error
        // to the dispatcher.
        try { await action(); }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "VelleNix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after both success and failure, so the list shows whatever state the call left.
        UpdateView();
    }

    /// <summary>
    /// An overlapping tick does no harm: TickAsync returns at once while a previous tick is still
    /// running.
    /// </summary>
    private async void Timer_Tick(object? sender, EventArgs e)
    {
        string? problem = null;
        try
        {
            await service.TickAsync(DateTime.Now);
            // Peers are fetched only for the selected job, the one the details panel shows.
            if (Selected is { } job) await service.RefreshPeersAsync(job);
        }
        catch (Exception exception)
        {
            problem = "Ошибка фоновой проверки: " + exception.Message;
        }
        UpdateView();
        // The "downloading" filter row has just counted the active downloads.
        SleepGuard.Update(SleepGuard.ShouldHold(service.Settings.PreventSleepWhileDownloading, filters[1].Count));
        // The rates are summed over all jobs and feed the graph, the tray text and the status line
        // alike.
        var (down, up) = (service.Jobs.Sum(j => j.DownloadRate), service.Jobs.Sum(j => j.UploadRate));
        Graph.Add(down, up);
        tray.Update($"VelleNix · ↓ {DisplayFormat.Rate(down)} · ↑ {DisplayFormat.Rate(up)}");
        RatesText.Text = $"Загрузка: {DisplayFormat.Rate(down)} · Отдача: {DisplayFormat.Rate(up)} · Торрентов: {service.Jobs.Count}";
        // Written after UpdateView, which sets EconomyText itself and would otherwise wipe the
        // message. The message stays until the next tick's UpdateView.
        if (problem is not null) EconomyText.Text = problem;
    }

    private void UpdateView()
    {
        // Category rows follow the categories in use; a removed category's filter falls back to all.
        var categories = service.Categories;
        // The matches are copied with ToList because removing rows while enumerating the
        // collection would throw. Title holds the bare category name.
        foreach (var row in filters.Where(r => r.Name.StartsWith(':') && !categories.Contains(r.Title)).ToList())
        {
            filters.Remove(row);
            if (row == filter) FilterList.SelectedItem = filters[0];
        }
        // New categories are appended after the existing rows, so a category that appears later
        // goes to the end rather than into sorted order.
        foreach (var category in categories.Where(c => filters.All(r => r.Name != ":" + c)))
            filters.Add(new CategoryRow(":" + category, category, "\uE8EC"));
        // Counts are recomputed for every row, one pass over the jobs per row.
        foreach (var row in filters)
            row.Count = service.Jobs.Count(job => Matches(job, row.Name));
        // The "all" filter passes every job, and the collection reports its own adds and removes.
        // Any other filter depends on job state that may have changed, so it must be reapplied.
        if (filter.Name != "all") view.Refresh();

        PieceStrip.InvalidateVisual();
        PieceGrid.InvalidateVisual();
        var economy = service.EconomyActive(DateTime.Now);
        // The button shows only the manual switch, while the text below also turns on when the
        // schedule alone makes EconomyActive true.
        EconomyButton.IsChecked = service.Settings.AltSpeedLimits;
        EconomyText.Text = economy ? "Экономный режим" : "";
        TrafficText.Text = TrafficLedger.Summary(service.Settings, DateTime.Now);
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // There is no row while the selection is cleared; the previous filter then stays in force.
        if (FilterList.SelectedItem is not CategoryRow row) return;
        // Moves the Selected flag so that exactly one row carries it.
        filter.Selected = false;
        (filter = row).Selected = true;
        view.Refresh();
    }

    /// <summary>
    /// Clears the tracker box so a URL typed for one torrent is not added to the next.
    /// </summary>
    private void Torrent_SelectionChanged(object sender, SelectionChangedEventArgs e) => TrackerBox.Clear();

    private void Add_Click(object sender, RoutedEventArgs e) => OpenAdd(null);

    /// <summary>
    /// source is null from the Add button and the first command-line argument from StartupChecks.
    /// The view is updated after the dialog closes, since the dialog may have added a torrent.
    /// </summary>
    private void OpenAdd(string? source)
    {
        Owned(new AddTorrentWindow(service.Settings, service.Categories, service.AddAsync, source)).ShowDialog();
        UpdateView();
    }

    private async void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job) await RunAsync(() => service.PauseAsync(job));
    }

    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job) await RunAsync(() => service.ResumeAsync(job));
    }

    private async void ForceStart_Click(object sender, RoutedEventArgs e)
    {
        // Toggles forcing: the service receives the opposite of the job's current state.
        if (Selected is { } job) await RunAsync(() => service.ForceStartAsync(job, !job.IsForced));
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } job) return;
        // SourceFile is null unless the job came from a .torrent file that still exists.
        var dialog = Owned(new RemoveTorrentWindow(job.Name, job.SavePath, job.Files, TorrentService.SourceFile(job), RemovalChoice.Keep));
        // Only OK (true) removes; false or null leaves the job untouched.
        if (dialog.ShowDialog() == true)
            await RunAsync(() => service.RemoveAsync(job, dialog.DeleteFiles, dialog.DeleteTorrentFile));
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job)
            Owned(new MoveTorrentWindow(job.Name, job.SavePath, path => service.MoveAsync(job, path))).ShowDialog();
    }

    private void Limits_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job)
            Owned(new TorrentLimitsWindow(job.Name, job.Record.DownloadLimitKiB, job.Record.UploadLimitKiB, job.Record.RatioLimit,
                (download, upload, ratio) => service.SetLimitsAsync(job, download, upload, ratio))).ShowDialog();
    }

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } job) return;
        if (!job.HasMetadata)
        {
            MessageBox.Show("Список файлов появится, когда придут метаданные.", "VelleNix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Progress is passed as a function, so the dialog reads the current value whenever it
        // asks.
        var choices = job.Files.Select(f => new TorrentFileChoice(f.Path, f.Length, f.Priority, () => f.Progress));
        Owned(new TorrentFilesWindow(job.Name, choices, priorities => service.SetPrioritiesAsync(job, priorities))).ShowDialog();
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job)
            Owned(new CategoryWindow(job.Name, job.Category, service.Categories, category => service.SetCategoryAsync(job, category))).ShowDialog();
        // Runs whether or not a job was selected, so a new or emptied category gains or loses its
        // sidebar row at once.
        UpdateView();
    }

    private async void Recheck_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job) await RunAsync(() => service.RecheckAsync(job));
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } job) return;
        // The save folder may not exist before any data has been written.
        if (!Directory.Exists(job.SavePath))
        {
            MessageBox.Show("Папки ещё нет: " + job.SavePath, "VelleNix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // With UseShellExecute, a folder path opens in the system's file browser.
        Process.Start(new ProcessStartInfo(job.SavePath) { UseShellExecute = true });
    }

    private void CopyMagnet_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is { } job) Clipboard.SetText(job.MagnetUri);
    }

    private async void AddTracker_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } job) return;
        // The box is cleared only after the tracker was added; on failure RunAsync shows the
        // message and the typed text stays for correction.
        await RunAsync(async () =>
        {
            await service.AddTrackerAsync(job, TrackerBox.Text);
            TrackerBox.Clear();
        });
    }

    private async void PauseAll_Click(object sender, RoutedEventArgs e) => await RunAsync(service.PauseAllAsync);

    private async void ResumeAll_Click(object sender, RoutedEventArgs e) => await RunAsync(service.ResumeAllAsync);

    /// <summary>
    /// By the time Click runs, the toggle button has already flipped IsChecked, so its new value is
    /// the wanted state.
    /// </summary>
    private void Economy_Click(object sender, RoutedEventArgs e) => SetAltSpeed(EconomyButton.IsChecked == true);

    /// <summary>The tray's limits, the economy switch and the columns are settings like the dialog's.</summary>
    private async void SaveSetting(Action<AppSettings> change)
    {
        // The change is made on a clone, so the live Settings stay as they were until the service
        // accepts and stores the new object.
        var settings = service.Settings.Clone();
        change(settings);
        await RunAsync(() => service.SaveSettingsAsync(settings));
    }

    private void Column_Click(object sender, RoutedEventArgs e)
    {
        // The handler sits on the menu, so the clicked item is read from OriginalSource. Its
        // IsChecked at that moment is taken as the column's new visibility.
        if (e.OriginalSource is not MenuItem { Tag: string key } item) return;
        columns.Set(key, item.IsChecked);
        // Saves the layout's full enabled list after the change, not just the one key.
        SaveSetting(s => s.ExtraColumns = columns.Enabled);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        Owned(new SettingsWindow(service.Settings, service.SaveSettingsAsync, service.ResetTrafficAsync)).ShowDialog();
        UpdateView();
    }

    private void Rss_Click(object sender, RoutedEventArgs e)
        => Owned(new RssWindow(service.Rss, service.AddFeedItemAsync, service.Categories)).ShowDialog();

    private void Search_Click(object sender, RoutedEventArgs e)
        => Owned(new TorrentSearchWindow(null, service.AddFileAsync)).ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e)
        => Owned(new AboutWindow(service.Settings, service.DataDirectory)).ShowDialog();

    /// <summary>
    /// The association offer on the first run, or the recheck of the bindings the settings hold,
    /// then a .torrent or magnet link given on the command line.
    /// </summary>
    private async void StartupChecks()
    {
        // The process path may be null; with no executable nothing is registered, though the
        // command-line argument is still handled.
        var exe = Environment.ProcessPath;
        var torrentBound = TorrentFileAssociation.IsRegistered();
        var magnetBound = TorrentFileAssociation.IsProtocolRegistered();
        try
        {
            if (AssociationOfferWindow.ShouldAsk(service.FirstRun, torrentBound, magnetBound))
            {
                // Both associations are set, and the settings are saved with both flags on, so the
                // startup recheck keeps them later.
                if (Owned(new AssociationOfferWindow()).ShowDialog() == true && exe is not null)
                {
                    TorrentFileAssociation.Set(true, exe);
                    TorrentFileAssociation.SetProtocol(true, exe);
                    var settings = service.Settings.Clone();
                    (settings.AssociateTorrentFiles, settings.AssociateMagnetLinks) = (true, true);
                    await service.SaveSettingsAsync(settings);
                }
            }
            else if (service.Settings.RecheckAssociationOnStartup && exe is not null)
            {
                if (service.Settings.AssociateTorrentFiles && !torrentBound) TorrentFileAssociation.Set(true, exe);
                if (service.Settings.AssociateMagnetLinks && !magnetBound) TorrentFileAssociation.SetProtocol(true, exe);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show("Не удалось привязать .torrent и magnet: " + exception.Message, "VelleNix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Skip(1) passes over the program's own path, the first element. This runs outside the
        // try, so an association failure does not stop the argument from opening.
        if (Environment.GetCommandLineArgs().Skip(1).FirstOrDefault() is { } argument)
            OpenAdd(argument);
    }

    private void ShowFromTray()
    {
        Show();
        // A minimized window is restored before Activate so it comes to the front in normal size.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void ToggleWindow()
    {
        if (IsVisible) Hide();
        else ShowFromTray();
    }

    public async void PauseAll() => await RunAsync(service.PauseAllAsync);

    public async void ResumeAll() => await RunAsync(service.ResumeAllAsync);

    public void SetDownloadLimit(int kib) => SaveSetting(s => s.DownloadLimitKiB = kib);

    public void SetUploadLimit(int kib) => SaveSetting(s => s.UploadLimitKiB = kib);

    public void SetAltSpeed(bool enabled) => SaveSetting(s => s.AltSpeedLimits = enabled);

    public void OpenSite()
    {
        try { Process.Start(new ProcessStartInfo(AboutWindow.SiteUrl) { UseShellExecute = true }); }
        catch (Exception exception) { MessageBox.Show("Не удалось открыть браузер: " + exception.Message, "VelleNix"); }
    }

    public void Exit()
    {
        // Must be set before Close, because OnClosing reads it to choose between hiding and
        // shutting down.
        exiting = true;
        Close();
    }

    /// <summary>
    /// Closing hides the window to the tray when CloseToTray is on; an exit writes everything,
    /// stops the engine, removes the tray icon and lets the computer sleep again.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (closed) return;
        // The close is cancelled on the first pass because this async void override cannot hold
        // the close open across the awaits below. The window ends through Application.Shutdown
        // instead.
        e.Cancel = true;
        if (!exiting && service.Settings.CloseToTray)
        {
            Hide();
            return;
        }
        // Stopped first so no tick runs against a service that is shutting down.
        timer.Stop();
        try { await service.ShutdownAsync(); }
        catch (Exception exception)
        {
            // A failed save is reported, but the exit goes on.
            MessageBox.Show("Не удалось сохранить состояние: " + exception.Message, "VelleNix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Set before Shutdown closes the windows, so this override lets that close pass through.
        closed = true;
        tray.Dispose();
        SleepGuard.Update(false);
        Application.Current.Shutdown();
    }
}
