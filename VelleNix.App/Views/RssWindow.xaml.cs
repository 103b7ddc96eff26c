/*
 * Shows the RSS subscriptions held by RssService and lets the user add, remove and check them.
 * Each feed is wrapped in an RssFeedRow whose edits call QueueSave, so edits are saved after a 400
 * ms pause, while adding, removing and closing save at once. A single busy flag makes add, remove
 * and check clicks return early while a check is awaited. A check hands addAsync to RefreshAsync
 * and writes the outcome into the row's Status and the summary text.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using VelleNix.App.Themes;
using VelleNix.Core;

namespace VelleNix.App.Views;

/// <summary>
/// Окно подписок на RSS-ленты: добавить, удалить, проверить одну или все подписки.
/// </summary>
public partial class RssWindow : Window
{
    private readonly RssService rss;
    /// <summary>
    /// Passed unchanged to rss.RefreshAsync on every check.
    /// </summary>
    private readonly Func<RssItem, RssFeed, Task> addAsync;
    private readonly ObservableCollection<RssFeedRow> rows = new();
    private readonly System.Windows.Threading.DispatcherTimer saveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(400),
    };
    /// <summary>
    /// A plain flag is enough because these handlers run on the UI thread and set it before their
    /// first await.
    /// </summary>
    private bool busy;

    /// <summary>Категории без пустых и повторов, упорядоченные по алфавиту.</summary>
    public List<string> Categories { get; }

    public RssWindow(
        RssService rss,
        Func<RssItem, RssFeed, Task> addAsync,
        IEnumerable<string> categories)
    {
        this.rss = rss;
        this.addAsync = addAsync;
        InitializeComponent();
        // Example: {"Films", "films", " ", "Music"} gives ["Films", "Music"]; Distinct keeps the
        // first spelling of a case-insensitive duplicate.
        Categories = (categories ?? Array.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Each row gets QueueSave as its change callback, so editing a row starts the delayed
        // save.
        foreach (var feed in rss.Feeds)
            rows.Add(new RssFeedRow(feed, QueueSave));
        FeedList.ItemsSource = rows;
        SummaryText.Text = rows.Count == 0
            ? "Подписок пока нет."
            : $"Подписок: {rows.Count}";
        RefreshEmptyState();

        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);
        saveTimer.Tick += async (_, _) =>
        {
            // Stopping first makes one Tick run one save; the next edit starts the timer again.
            saveTimer.Stop();
            await SaveAsync();
        };
        // A pending delayed save runs at once when the window closes, so the last edits are kept.
        Closing += (_, _) =>
        {
            if (!saveTimer.IsEnabled) return;
            saveTimer.Stop();
            // The save is not awaited, so closing goes on while it runs.
            _ = SaveAsync();
        };
    }

    private void QueueSave()
    {
        // Перезапускаем задержку при каждом изменении: список перезапишется один раз.
        saveTimer.Stop();
        saveTimer.Start();
    }

    private async Task<bool> SaveAsync()
    {
        try { await rss.SaveAsync(); return true; }
        catch (Exception ex) { SummaryText.Text = "Не удалось сохранить подписки: " + ex.Message; return false; }
    }

    private async void AddFeed_Click(object sender, RoutedEventArgs e)
    {
        var url = NewFeedBox.Text.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != "http" && parsed.Scheme != "https"))
        {
            SummaryText.Text = "Адрес подписки должен начинаться с http:// или https://.";
            NewFeedBox.Focus();
            return;
        }
        if (rows.Any(r => string.Equals(r.Url, url, StringComparison.OrdinalIgnoreCase)))
        {
            SummaryText.Text = "Такая подписка уже есть.";
            return;
        }
        // Checked after validation, so the error messages still show during a check; while busy
        // the click changes nothing.
        if (busy) return;

        var feed = new RssFeed { Url = url };
        // The feed goes into both rss.Feeds and rows; RemoveFeed_Click removes it from both.
        rss.Feeds.Add(feed);
        var row = new RssFeedRow(feed, QueueSave);
        rows.Add(row);
        RefreshEmptyState();
        NewFeedBox.Clear();
        // Сразу проверяем новую подписку, чтобы пользователь увидел результат. A failed save
        // keeps its message in the summary.
        if (await SaveAsync())
            SummaryText.Text = "Подписка добавлена. Проверяем ленту…";
        // The flag covers only the check, not the save before it.
        busy = true;
        try { await CheckOneAsync(row); }
        finally { busy = false; }
    }

    private async void CheckFeed_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if ((sender as FrameworkElement)?.Tag is not RssFeedRow row) return;
        busy = true;
        try { await CheckOneAsync(row); }
        finally { busy = false; }
    }

    private async void CheckAll_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true;
        int added = 0, errors = 0;
        try
        {
            // ToArray takes a snapshot of the enabled rows; feeds are checked one after another,
            // and errors counts feeds that reported any error, not individual messages.
            foreach (var row in rows.Where(r => r.Feed.Enabled).ToArray())
            {
                var result = await CheckOneAsync(row);
                added += result.Added;
                if (result.Errors.Count > 0) errors++;
            }
            // The enabled count is taken again after the loop.
            SummaryText.Text = $"Проверено подписок: {rows.Count(r => r.Feed.Enabled)} · добавлено: {added}"
                               + (errors > 0 ? $" · с ошибками: {errors}" : "");
        }
        finally { busy = false; }
    }

    /// <summary>Проверяет одну подписку и обновляет её строку результатом.</summary>
    private async Task<RssRefreshResult> CheckOneAsync(RssFeedRow row)
    {
        row.Status = "Проверяем…";
        RssRefreshResult result;
        // An exception becomes a result with one message, so CheckAll_Click counts it like a
        // reported error.
        try { result = await rss.RefreshAsync(row.Feed, addAsync); }
        catch (Exception ex)
        {
            row.Status = "Ошибка: " + ex.Message;
            return new RssRefreshResult(0, 0, 0, Array.Empty<RssItem>(), new[] { ex.Message });
        }

        row.RefreshIdentity();
        // Only the first error is shown in the row.
        if (result.Errors.Count > 0)
            row.Status = "Ошибка: " + result.Errors[0];
        else
            row.Status = $"Проверено {DateTime.Now:HH:mm} · новых: {result.NewItems}"
                         + (row.Feed.AutoDownload
                             ? $" · добавлено: {result.Added}"
                             : " · автозагрузка выключена");
        // The summary changes only when something was added; CheckAll_Click overwrites it
        // afterwards.
        if (result.Added > 0)
            SummaryText.Text = $"Добавлено торрентов: {result.Added}";
        return result;
    }

    private async void RemoveFeed_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if ((sender as FrameworkElement)?.Tag is not RssFeedRow row) return;
        // Removal has no confirmation and is saved at once, not through the timer.
        rss.Feeds.Remove(row.Feed);
        rows.Remove(row);
        RefreshEmptyState();
        await SaveAsync();
        SummaryText.Text = rows.Count == 0 ? "Подписок пока нет." : $"Подписок: {rows.Count}";
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        // Stopping the timer keeps a queued delayed save from running next to this one.
        saveTimer.Stop();
        // A failed save keeps the window open with its message.
        if (await SaveAsync()) Close();
    }

    /// <summary>
    /// Enter в любом месте окна сохраняет подписки и закрывает окно.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking the key handled keeps Enter from reaching the focused control, so Enter in
        // NewFeedBox closes the window instead of adding the feed.
        e.Handled = true;
        saveTimer.Stop();
        // SaveAsync catches its own exceptions, so this discarded task does not fault when a save
        // fails.
        _ = SaveAndCloseAsync();
    }

    private async Task SaveAndCloseAsync()
    {
        if (await SaveAsync()) Close();
    }

    /// <summary>Показывает подпись, которая видна только когда подписок нет.</summary>
    private void RefreshEmptyState()
        => EmptyFeeds.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
