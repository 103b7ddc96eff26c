/*
 * Collects a torrent source (a local .torrent path, a magnet link or an http(s) address), a
 * destination folder, a category, a start flag and optional per-file priorities, then hands them
 * to the callback injected by the caller. Per-file priorities can be picked only for a local file;
 * they are bound to the torrent that was previewed by its info hashes and are discarded whenever
 * the source text changes. While the file is being read or the callback is running, _isAdding is
 * set and the form, the buttons, Escape and closing are all blocked. The dialog closes with
 * DialogResult true only after the callback completes without throwing.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using VelleNix.App.Themes;
using VelleNix.Core;
using MonoTorrent;
using Microsoft.Win32;

namespace VelleNix.App.Views;

public partial class AddTorrentWindow : Window
{
    /// <summary>
    /// Receives source, destination, start-immediately flag, file priorities (null means all files
    /// at their defaults) and category text, in that order.
    /// </summary>
    private readonly Func<string, string, bool, IReadOnlyDictionary<string, Priority>, string, Task> _addAsync;
    private bool _isAdding;
    /// <summary>
    /// Priorities keyed by file path within the torrent; null means no files were picked and every
    /// file will be downloaded.
    /// </summary>
    private Dictionary<string, Priority>? _filePriorities;
    /// <summary>
    /// The torrent the priorities were chosen for; its info hashes are compared against later loads
    /// to detect a different or changed file.
    /// </summary>
    private Torrent? _previewTorrent;

    public AddTorrentWindow(
        AppSettings settings,
        IEnumerable<string> existingCategories,
        Func<string, string, bool, IReadOnlyDictionary<string, Priority>, string, Task> addAsync,
        string? initialSource = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(existingCategories);
        ArgumentNullException.ThrowIfNull(addAsync);

        _addAsync = addAsync;
        InitializeComponent();
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);
        SourceTextBox.Text = initialSource ?? string.Empty;
        DestinationTextBox.Text = settings.DownloadDirectory;

        foreach (string category in existingCategories)
        {
            CategoryBox.Items.Add(category);
        }
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "Выберите торрент-файл",
                Filter = "Торрент-файлы (*.torrent)|*.torrent",
                DefaultExt = ".torrent",
                CheckFileExists = true,
                Multiselect = false,
            };
            if (dialog.ShowDialog(this) == true)
            {
                SourceTextBox.Text = dialog.FileName;
            }
        }
        catch (Exception ex)
        {
            ShowError("Не удалось выбрать файл: " + ex.Message);
        }
    }

    /// <summary>
    /// Any edit to the source invalidates the earlier file choice, because the priorities belong to
    /// a specific torrent.
    /// </summary>
    private void Source_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _filePriorities = null;
        _previewTorrent = null;
        // The event can fire while the XAML is still loading, before this named element has been
        // assigned, hence the null check.
        if (FileSelectionText is not null)
        {
            FileSelectionText.Text = "Будут загружены все файлы";
        }
    }

    private async void SelectFiles_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdding)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            string source = SourceTextBox.Text.Trim();
            // File selection needs the file list up front, so magnet and http(s) sources are
            // refused here with an explanatory message; the catch below shows it.
            if (source.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "Для magnet-ссылки список появится после получения метаданных: выберите торрент и нажмите «Файлы».");
            }

            if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    "Для http(s)-ссылки список появится после добавления: откройте «Файлы» у загрузки.");
            }

            if (!File.Exists(source) || !source.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Сначала выберите существующий .torrent-файл.");
            }

            // SetAdding disables the form during the read, and the button text is then replaced to
            // say the file is being read.
            SetAdding(true);
            AddButton.Content = "Чтение файла…";
            Torrent torrent = await Torrent.LoadAsync(source);
            // The window is re-enabled before the file list dialog opens; the finally block
            // repeats this for the error paths.
            SetAdding(false);

            // Earlier choices are reused only when the same torrent is reopened; for example,
            // files marked DoNotDownload stay marked, while a different torrent starts with every
            // file at Normal. Files missing from the earlier map also default to Normal.
            var previous = _previewTorrent?.InfoHashes.Equals(torrent.InfoHashes) == true
                ? _filePriorities
                : null;
            var choices = torrent.Files.Select(f => new TorrentFileChoice(
                f.Path, f.Length, previous?.GetValueOrDefault(f.Path, Priority.Normal) ?? Priority.Normal));
            var window = new TorrentFilesWindow(torrent.Name, choices, priorities =>
            {
                _filePriorities = priorities.ToDictionary(p => p.Key, p => p.Value);
                _previewTorrent = torrent;
                // Counts the files not marked DoNotDownload; with three files and one skipped, the
                // line reads two of three together with their combined size.
                ITorrentFile[] selected = torrent.Files.Where(f => priorities[f.Path] != Priority.DoNotDownload).ToArray();
                FileSelectionText.Text =
                    $"Выбрано: {selected.Length} из {torrent.Files.Count} · {DisplayFormat.Bytes(selected.Sum(f => f.Length))}";
                // The callback does its work synchronously, so it returns an already completed
                // task.
                return Task.CompletedTask;
            }) { Owner = this };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SetAdding(false);
        }
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Выберите папку загрузки",
                Multiselect = false,
            };
            string current = DestinationTextBox.Text.Trim();
            if (Directory.Exists(current))
            {
                dialog.InitialDirectory = Path.GetFullPath(current);
            }

            if (dialog.ShowDialog(this) == true)
            {
                DestinationTextBox.Text = dialog.FolderName;
            }
        }
        catch (Exception ex)
        {
            ShowError("Не удалось выбрать папку: " + ex.Message);
        }
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_isAdding)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        bool succeeded = false;
        try
        {
            string source = SourceTextBox.Text.Trim();
            // Validation goes in order (source, then destination), and each failure focuses the
            // offending box and returns; the finally block still runs on those returns.
            if (source.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            {
                // The parse only validates the link; the source text itself is passed on
                // unchanged.
                if (!MagnetLink.TryParse(source, out _))
                {
                    SourceTextBox.Focus();
                    ShowError("Некорректная magnet-ссылка. Проверьте, что она скопирована целиком.");
                    return;
                }
            }
            else if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                     || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(source, UriKind.Absolute, out Uri? uri)
                    || (uri.Scheme != "http" && uri.Scheme != "https"))
                {
                    SourceTextBox.Focus();
                    ShowError("Некорректная ссылка на торрент. Нужен адрес http:// или https://.");
                    return;
                }
            }
            else if (!string.Equals(Path.GetExtension(source), ".torrent", StringComparison.OrdinalIgnoreCase)
                || !File.Exists(source))
            {
                SourceTextBox.Focus();
                ShowError("Укажите существующий файл .torrent, корректную magnet- или http(s)-ссылку.");
                return;
            }
            else
            {
                // A local file is passed on as an absolute path, so the callback does not depend
                // on the current directory.
                source = Path.GetFullPath(source);
            }

            string destination = DestinationTextBox.Text.Trim();
            // A relative path such as "Downloads" is rejected, while "C:\Downloads" is accepted; a
            // folder that does not exist yet is allowed, and only a path that names an existing
            // file is refused.
            if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathFullyQualified(destination))
            {
                DestinationTextBox.Focus();
                ShowError("Укажите полный путь к папке загрузки, например C:\\Downloads.");
                return;
            }

            // Normalises the path, for example "C:\a\..\b" becomes "C:\b".
            destination = Path.GetFullPath(destination);
            if (File.Exists(destination))
            {
                DestinationTextBox.Focus();
                ShowError("Путь загрузки указывает на файл. Выберите папку.");
                return;
            }

            bool startImmediately = StartImmediatelyCheckBox.IsChecked == true;
            SetAdding(true);
            // Priorities survive only while the source text is unchanged, so here the source is
            // the previewed file; it is loaded again so that a file replaced on disk since the
            // preview is caught by its info hashes.
            if (_filePriorities is not null
                && !(await Torrent.LoadAsync(source)).InfoHashes.Equals(_previewTorrent?.InfoHashes))
            {
                throw new InvalidOperationException("Торрент-файл изменился. Выберите файлы заново.");
            }

            // CategoryBox.Text is passed as typed, so it may be a new or empty category rather
            // than one from the list.
            await _addAsync(source, destination, startImmediately, _filePriorities, CategoryBox.Text);
            succeeded = true;
        }
        catch (Exception ex)
        {
            ShowError("Не удалось добавить торрент: " + ex.Message);
        }
        finally
        {
            SetAdding(false);
        }

        // DialogResult is set only after the finally block has cleared _isAdding; setting it
        // closes the window, and OnClosing would cancel that close while _isAdding was still true.
        if (succeeded)
        {
            DialogResult = true;
        }
    }

    /// <summary>
    /// This is the single place that toggles the busy state, and every path that sets it to true is
    /// followed by a finally that sets it back to false.
    /// </summary>
    private void SetAdding(bool isAdding)
    {
        _isAdding = isAdding;
        FormPanel.IsEnabled = !isAdding;
        CancelButton.IsEnabled = !isAdding;
        AddButton.IsEnabled = !isAdding;
        AddButton.Content = isAdding ? "Добавление…" : "Добавить";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAdding)
        {
            Close();
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // The key is marked handled even while busy, so nothing else reacts to Escape during an
        // add.
        e.Handled = true;
        if (!_isAdding)
        {
            Close();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // This also blocks the title-bar close and any other close attempt while a read or add is
        // in progress.
        if (_isAdding)
        {
            e.Cancel = true;
        }
    }
}
