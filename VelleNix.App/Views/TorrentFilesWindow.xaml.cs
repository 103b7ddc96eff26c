/*
 * A dialog that lets the user set a download priority for each file of one torrent and then passes
 * the chosen priorities to a callback supplied by the caller. Each TorrentFileChoice raises change
 * notifications when its priority changes, and also for its progress whenever the window's
 * one-second timer ticks. The window subscribes to every file's notifications in the constructor
 * and unsubscribes when it closes, recomputing a summary of the selected count and total size.
 * Applying awaits the callback and sets DialogResult to true only if it succeeds; while it runs,
 * the controls are disabled and closing is refused.
 */
using System.ComponentModel;
using VelleNix.Core;
using VelleNix.App.Themes;
using MonoTorrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace VelleNix.App.Views;

/// <summary>
/// Pairs a priority value with the label shown for it in the per-file priority choices.
/// </summary>
public sealed record FilePriorityOption(
    Priority Value,
    string Label);

public sealed class TorrentFileChoice(
    string name,
    long length,
    Priority priority,
    Func<double>? getProgress = null) : INotifyPropertyChanged
{
    private readonly Func<double>? _getProgress = getProgress;
    private Priority _priority = priority;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; } = name;
    public long Length { get; } = length;
    public string SizeText => DisplayFormat.Bytes(Length);
    /// <summary>
    /// The delegate is invoked on every read and nothing is cached, so Refresh only has to re-raise
    /// notifications for bindings to pick up new values; with no delegate, progress stays at 0.
    /// </summary>
    public double Progress => _getProgress?.Invoke() ?? 0;
    /// <summary>
    /// Formatted to one decimal place, e.g. 42.37 becomes "42.4%".
    /// </summary>
    public string ProgressText => $"{Progress:0.0}%";

    public Priority Priority
    {
        get => _priority;
        set
        {
            // Skipping equal values avoids a redundant notification and, through the window's
            // handler, a redundant summary recomputation.
            if (_priority == value)
                return;

            _priority = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Priority)));
        }
    }

    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressText)));
    }
}

public partial class TorrentFilesWindow : Window
{
    /// <summary>
    /// Shared by every window instance; listed from DoNotDownload up to High.
    /// </summary>
    public static IReadOnlyList<FilePriorityOption> PriorityOptions { get; } =
        Array.AsReadOnly<FilePriorityOption>(
        [
            new(Priority.DoNotDownload, "Не скачивать"),
            new(Priority.Low, "Низкий"),
            new(Priority.Normal, "Обычный"),
            new(Priority.High, "Высокий"),
        ]);

    private readonly Func<IReadOnlyDictionary<string, Priority>, Task> _applyAsync;
    private readonly DispatcherTimer _progressTimer;
    /// <summary>
    /// Set for the duration of an apply; guards against re-entry from clicks or keys and blocks
    /// closing.
    /// </summary>
    private bool _isApplying;
    /// <summary>
    /// Suppresses per-file summary updates while SetAllPriorities changes every file, so the
    /// summary is recomputed once at the end.
    /// </summary>
    private bool _isSelectingFiles;

    public string TorrentName { get; }
    public IReadOnlyList<TorrentFileChoice> Files { get; }

    public TorrentFilesWindow(
        string name,
        IEnumerable<TorrentFileChoice> files,
        Func<IReadOnlyDictionary<string, Priority>, Task> applyAsync)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(applyAsync);

        TorrentName = name;
        // Copying into a list means the input is enumerated once, and subscribing and
        // unsubscribing both act on the same objects.
        Files = files.ToList();
        _applyAsync = applyAsync;

        InitializeComponent();
        DataContext = this;
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);

        foreach (var file in Files)
            file.PropertyChanged += File_PropertyChanged;

        // Ticks on this window's dispatcher at background priority; it is started only once the
        // window has loaded.
        _progressTimer = new DispatcherTimer(
            DispatcherPriority.Background,
            Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _progressTimer.Tick += ProgressTimer_Tick;
        Loaded += Window_Loaded;
        Closed += Window_Closed;
        // Must come after InitializeComponent because it writes to SummaryText and ErrorText.
        UpdateSummary();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e) => _progressTimer.Start();

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Stopping the timer and detaching the handlers ensures the file objects no longer
        // reference the window through their events.
        _progressTimer.Stop();
        _progressTimer.Tick -= ProgressTimer_Tick;
        foreach (var file in Files)
            file.PropertyChanged -= File_PropertyChanged;
    }

    private void ProgressTimer_Tick(object? sender, EventArgs e)
    {
        foreach (var file in Files)
            file.Refresh();
    }

    private void File_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only priority changes affect the summary; the progress notifications raised on each tick
        // are ignored here.
        if (e.PropertyName == nameof(TorrentFileChoice.Priority) && !_isSelectingFiles)
            UpdateSummary();
    }

    private void UpdateSummary()
    {
        // A file counts as selected for any priority except DoNotDownload; e.g. sizes 100, 200 and
        // 300 with only the 300 one excluded give "2 из 3" and a total of 300.
        var selected = Files.Where(static file => file.Priority != Priority.DoNotDownload).ToList();
        var size = selected.Sum(static file => file.Length);

        SummaryText.Text =
            $"Выбрано файлов: {selected.Count} из {Files.Count} · " +
            DisplayFormat.Bytes(size);
        // Any earlier error is hidden as soon as the selection changes.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets every file to Normal, overwriting any Low or High choices.
    /// </summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e) =>
        SetAllPriorities(Priority.Normal);

    private void SelectNone_Click(object sender, RoutedEventArgs e) =>
        SetAllPriorities(Priority.DoNotDownload);

    private void SetAllPriorities(Priority priority)
    {
        if (_isApplying)
            return;

        // The finally block clears the flag and refreshes the summary even if a setter throws.
        _isSelectingFiles = true;
        try
        {
            foreach (var file in Files)
                file.Priority = priority;
        }
        finally
        {
            _isSelectingFiles = false;
            UpdateSummary();
        }
    }

    /// <summary>
    /// ApplyAsync catches failures from the callback itself, so this async void handler does not
    /// surface them.
    /// </summary>
    private async void Apply_Click(object sender, RoutedEventArgs e) =>
        await ApplyAsync();

    private async Task ApplyAsync()
    {
        if (_isApplying)
            return;

        ErrorText.Visibility = Visibility.Collapsed;

        // At least one file must stay selected; this is checked before the controls are disabled.
        if (!Files.Any(static file => file.Priority != Priority.DoNotDownload))
        {
            ShowError("Выберите хотя бы один файл для скачивания.");
            return;
        }

        var succeeded = false;
        try
        {
            SetApplying(true);
            // Keys are compared exactly (ordinal); a duplicate file name makes ToDictionary throw,
            // which the catch below reports as an error.
            var priorities = Files.ToDictionary(
                static file => file.Name,
                static file => file.Priority,
                StringComparer.Ordinal);
            await _applyAsync(priorities);
            succeeded = true;
        }
        catch (Exception ex)
        {
            ShowError($"Не удалось применить приоритеты: {ex.Message}");
        }
        finally
        {
            // Clearing the flag before DialogResult is set matters: setting DialogResult closes
            // the window, and OnClosing would cancel that while _isApplying is still true.
            SetApplying(false);
        }

        if (succeeded)
            DialogResult = true;
    }

    private void SetApplying(bool isApplying)
    {
        _isApplying = isApplying;
        FileList.IsEnabled = !isApplying;
        SelectAllButton.IsEnabled = !isApplying;
        SelectNoneButton.IsEnabled = !isApplying;
        ApplyButton.IsEnabled = !isApplying;
        CancelButton.IsEnabled = !isApplying;
        ApplyButton.Content = isApplying ? "Применение…" : "Применить";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_isApplying)
            Close();
    }

    /// <summary>
    /// Enter applies and Escape closes, except while a combo box drop-down is open or an item has
    /// focus, so those keys still work inside the priority selector.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var focusedElement = Keyboard.FocusedElement;
        if (focusedElement is ComboBox { IsDropDownOpen: true } or ComboBoxItem)
            return;

        if (e.Key == Key.Return)
        {
            e.Handled = true;
            await ApplyAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (!_isApplying)
                Close();
        }
    }

    /// <summary>
    /// Also covers the title-bar close button and Alt+F4, not just the Cancel button and Escape.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_isApplying)
            e.Cancel = true;
    }
}
