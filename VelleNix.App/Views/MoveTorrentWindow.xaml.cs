using VelleNix.App.Themes;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace VelleNix.App.Views;

/// <summary>Запрос нового места для уже добавленного торрента.</summary>
public partial class MoveTorrentWindow : Window
{
    readonly Func<string, Task> _applyAsync;
    bool _applying;

    public MoveTorrentWindow(string name, string currentPath, Func<string, Task> applyAsync)
    {
        ArgumentNullException.ThrowIfNull(applyAsync);
        _applyAsync = applyAsync;

        InitializeComponent();
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);

        TitleText.Text = name;
        CurrentPathText.Text = currentPath;
        DestinationTextBox.Text = currentPath;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Куда переместить загрузку",
                Multiselect = false,
            };

            // Directory.Exists returns false on a blank or malformed path rather than throwing, so
            // the picker only opens at an existing folder.
            string? current = DestinationTextBox.Text.Trim();
            if (Directory.Exists(current))
                picker.InitialDirectory = Path.GetFullPath(current);

            // The picker is owned by this dialog, so this dialog stays modal behind it.
            if (picker.ShowDialog(this) == true)
                DestinationTextBox.Text = picker.FolderName;
        }
        catch (Exception ex)
        {
            ShowError("Не удалось выбрать папку: " + ex.Message);
        }
    }

    async void Move_Click(object sender, RoutedEventArgs e)
    {
        // The dialog stays open while the move runs, so a second click would start another copy of
        // the data.
        if (_applying) return;   // повторный клик по незакрывшемуся диалогу: две копии на диск
        ErrorText.Visibility = Visibility.Collapsed;

        string destination = DestinationTextBox.Text.Trim();
        // Only a fully qualified path is accepted: for example, D:\Torrents passes, while Torrents
        // or \Torrents does not.
        if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathFullyQualified(destination))
        {
            DestinationTextBox.Focus();
            ShowError("Нужен полный путь к папке, например D:\\Torrents.");
            return;
        }

        try
        {
            SetApplying(true);
            // The dialog closes only after the move completes without throwing; on failure the
            // form is re-enabled and the error is shown.
            await _applyAsync(destination);
        }
        catch (Exception ex)
        {
            ShowError("Переезд не выполнен: " + ex.Message);
            return;
        }
        finally
        {
            SetApplying(false);
        }
        DialogResult = true;
    }

    void SetApplying(bool applying)
    {
        _applying = applying;
        FormPanel.IsEnabled = !applying;
        CancelButton.IsEnabled = !applying;
        MoveButton.IsEnabled = !applying;
        MoveButton.Content = applying ? "Перемещение…" : "Переместить";
    }

    void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_applying)
            Close();
    }

    void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape cancels; only the move button starts a move.
        if (e.Key != System.Windows.Input.Key.Escape) return;
        e.Handled = true;
        if (!_applying)
            Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closing is refused while the move runs, even from the title bar.
        if (_applying) e.Cancel = true;   // закрытие на полпути рвёт перенос
    }
}
