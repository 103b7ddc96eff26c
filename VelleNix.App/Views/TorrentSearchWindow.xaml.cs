/*
 * Searches the Internet Archive for torrents and hands a chosen result to a caller-supplied add
 * callback. SearchAsync fetches JSON and parses it into rows bound to the results list. AddAsync
 * downloads the item's torrent to a file, passes its path to the callback, shows the returned name
 * and deletes the file. One busy flag, kept in step with the buttons by SetBusy, stops a search
 * and an add from overlapping, because both return early while it is set.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using VelleNix.App.Themes;
using VelleNix.Core;

namespace VelleNix.App.Views;

public partial class TorrentSearchWindow : Window
{
    /// <summary>
    /// Windows that are not given a client share this one; its 25-second timeout makes a stalled
    /// request end in the catch blocks.
    /// </summary>
    private static readonly HttpClient SharedHttp = CreateHttp();

    private readonly HttpClient http;
    private readonly Func<string, Task<string>> addAsync;
    private readonly ObservableCollection<SearchRow> items = [];
    private bool busy;

    public TorrentSearchWindow(HttpClient? http = null, Func<string, Task<string>>? addAsync = null)
    {
        this.http = http ?? SharedHttp;
        // Without a callback, adding only downloads and deletes the file, and the status shows an
        // empty name.
        this.addAsync = addAsync ?? (_ => Task.FromResult(""));
        InitializeComponent();
        Results.ItemsSource = items;
        // The caption can be themed only once the window has a handle, which SourceInitialized
        // provides.
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);
        Loaded += (_, _) => QueryBox.Focus();
    }

    private static HttpClient CreateHttp()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VelleNix/0.20 (+https://torrent.example/)");
        return client;
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async void Query_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        // Marking Enter as handled keeps it from reaching other handlers after the search starts.
        e.Handled = true;
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        if (busy) return;

        var query = QueryBox.Text.Trim();
        if (query.Length == 0)
        {
            StatusText.Text = "Введите запрос.";
            QueryBox.Focus();
            return;
        }

        busy = true;
        SetBusy(true);
        StatusText.Text = "Ищем в Интернет-архиве…";

        try
        {
            var json = await http.GetStringAsync(InternetArchive.SearchUrl(query, InternetArchive.DefaultRows));
            var found = InternetArchive.ParseSearch(json);

            // Old rows are replaced only after a successful fetch and parse; on failure the catch
            // block clears them, so stale results never sit under an error message.
            items.Clear();
            foreach (var torrent in found)
                items.Add(new SearchRow(torrent));

            EmptyText.Text = items.Count == 0 ? "Ничего не найдено. Попробуйте другой запрос." : "";
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = $"Найдено: {items.Count} · archive.org";
        }
        catch (Exception ex)
        {
            items.Clear();
            EmptyText.Text = "Поиск не удался.";
            EmptyText.Visibility = Visibility.Visible;
            StatusText.Text = "Не удалось выполнить поиск: " + ex.Message;
        }
        finally
        {
            // Resetting in finally re-enables the buttons even after an exception.
            busy = false;
            SetBusy(false);
        }
    }

    private void Results_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => AddSelectedButton.IsEnabled = !busy && Results.SelectedItem is SearchRow;

    private async void AddSelected_Click(object sender, RoutedEventArgs e)
    {
        if (Results.SelectedItem is SearchRow row)
            await AddAsync(row);
    }

    private async void AddResult_Click(object sender, RoutedEventArgs e)
    {
        // Per-row buttons carry their row in Tag, so they add that row whatever is currently
        // selected.
        if (sender is FrameworkElement { Tag: SearchRow row })
            await AddAsync(row);
    }

    private async void Results_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Results.SelectedItem is SearchRow row)
            await AddAsync(row);
    }

    private async Task AddAsync(SearchRow row)
    {
        if (busy) return;

        busy = true;
        SetBusy(true);
        StatusText.Text = "Скачиваем торрент…";

        string? downloaded = null;
        try
        {
            downloaded = await InternetArchive.DownloadTorrentAsync(http, row.Item);
            var name = await addAsync(downloaded);
            StatusText.Text = "Добавлено: " + name;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Не удалось добавить: " + ex.Message;
        }
        finally
        {
            // The path exists only if the download succeeded; a failed delete is ignored so it
            // cannot escape the async void handler.
            if (downloaded is not null)
                try { File.Delete(downloaded); } catch { /* временный файл */ }
            busy = false;
            SetBusy(false);
        }
    }

    private void SetBusy(bool value)
    {
        SearchButton.IsEnabled = !value;
        // Checking the current selection means the add button comes back enabled after an
        // operation only if a row is still selected.
        AddSelectedButton.IsEnabled = !value && Results.SelectedItem is SearchRow;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
