using VelleNix.App.Themes;
using VelleNix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelleNix.App.Views;

/// <summary>Что убрать: только задачу, задачу с данными или ещё и файл .torrent.</summary>
public partial class RemoveTorrentWindow : Window
{
    /// <summary>
    /// The empty default keeps the field non-null until the constructor assigns it.
    /// </summary>
    readonly IReadOnlyList<TorrentFileRow> files = Array.Empty<TorrentFileRow>();
    readonly string? torrentFilePath;   // null: у задачи нет привязанного .torrent, вариант неактивен

    public bool DeleteFiles { get; private set; }
    public bool DeleteTorrentFile { get; private set; }

    public RemoveTorrentWindow(string name, string savePath, IReadOnlyList<TorrentFileRow> files,
        string? torrentFilePath, RemovalChoice initial)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);

        this.files = files;
        this.torrentFilePath = torrentFilePath;

        TitleText.Text = name + "\n" + savePath;

        // "Both" is disabled here as well as below, because it needs both files and a .torrent
        // path.
        if (files.Count == 0)            // файлов не посчитали (метаданные ещё не пришли): удалять нечего
        {
            DeleteFilesRadio.IsEnabled = false;
            DeleteBothRadio.IsEnabled = false;
        }

        if (torrentFilePath is null)     // у задачи нет файла .torrent
        {
            DeleteTorrentRadio.IsEnabled = false;
            DeleteBothRadio.IsEnabled = false;
        }

        FileItems.ItemsSource = files;
        // The requested initial choice falls back to "list only" if its option was disabled above.
        Select(ChoiceTarget(initial));
    }

    /// <summary>
    /// A choice whose radio button is disabled maps to "list only", so a disabled option is never
    /// preselected.
    /// </summary>
    RadioButton ChoiceTarget(RemovalChoice choice) => choice switch
    {
        RemovalChoice.TorrentFile when DeleteTorrentRadio.IsEnabled => DeleteTorrentRadio,
        RemovalChoice.Data when DeleteFilesRadio.IsEnabled => DeleteFilesRadio,
        RemovalChoice.TorrentFileAndData when DeleteBothRadio.IsEnabled => DeleteBothRadio,
        _ => KeepFilesRadio,
    };

    void Select(RadioButton radio)
    {
        radio.IsChecked = true;
        Apply();
    }

    void Apply()
    {
        // Checked can fire during InitializeComponent, before the controls named later in the XAML
        // exist.
        if (ConfirmButton is null || FileScroller is null) return;   // Checked приходит ещё из InitializeComponent

        // The "both" option sets both flags, so the warning and button text below treat it as the
        // combination of the two single options.
        DeleteTorrentFile = DeleteTorrentRadio.IsChecked == true || DeleteBothRadio.IsChecked == true;
        DeleteFiles = DeleteFilesRadio.IsChecked == true || DeleteBothRadio.IsChecked == true;

        FileScroller.Visibility = DeleteFiles ? Visibility.Visible : Visibility.Collapsed;
        TorrentPathText.Visibility = DeleteTorrentFile ? Visibility.Visible : Visibility.Collapsed;
        if (DeleteTorrentFile)
            TorrentPathText.Text = "Файл торрента: " + torrentFilePath;

        // With no files the sum is 0, and "delete files" cannot be selected in that case anyway.
        string size = DisplayFormat.Bytes(files.Sum(f => f.Length));

        // The data warning takes precedence when both flags are set; the .torrent path is still
        // shown separately.
        if (DeleteFiles)
        {
            WarningText.Foreground = (Brush)FindResource("ErrorBrush");
            WarningText.Text = $"Будет удалено содержимое: {files.Count} файл(ов) · {size}. Действие необратимо.";
        }
        else if (DeleteTorrentFile)
        {
            WarningText.Foreground = (Brush)FindResource("ErrorBrush");
            WarningText.Text = "Файл торрента будет стёрт безвозвратно, загруженные данные останутся на диске.";
        }
        else
        {
            WarningText.Foreground = (Brush)FindResource("MutedBrush");
            WarningText.Text = "Ничего не удаляется с диска: задача просто исчезнет из списка.";
        }

        ConfirmButton.Content = DeleteFiles
            ? (DeleteTorrentFile ? "Убрать и стереть всё" : "Убрать и удалить данные")
            : (DeleteTorrentFile ? "Убрать и стереть .torrent" : "Убрать");
    }

    void Option_Checked(object sender, RoutedEventArgs e) => Apply();

    void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // The flags are recomputed just before the result is returned, so callers read the options
        // as they are now.
        Apply();
        DialogResult = true;
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes without removing; only the confirm button sets DialogResult.
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }
}
