/*
 * A dialog for editing one torrent's download and upload limits in KiB and its ratio limit,
 * pre-filled with the caller's current values. Apply validates the three fields in order and stops
 * at the first invalid one, which receives focus and an error message. It then awaits the callback
 * with the parsed values and sets DialogResult to true only if the callback completes without
 * throwing. While the callback runs, the form is disabled and closing is refused.
 */
using System.Windows;
using System.Windows.Input;

namespace VelleNix.App.Views;

public partial class TorrentLimitsWindow : Window
{
    private readonly Func<int, int, double, Task> _applyAsync;
    private bool _applying;
    /// <summary>
    /// Both speed fields accept values from 0 up to this bound; the ratio accepts values from 0 up
    /// to MaximumRatio.
    /// </summary>
    private const int MaximumLimitKiB = 1_048_576;
    private const double MaximumRatio = 1_000;

    public TorrentLimitsWindow(
        string name,
        int downloadKiB,
        int uploadKiB,
        double ratioLimit,
        Func<int, int, double, Task> applyAsync)
    {
        ArgumentNullException.ThrowIfNull(applyAsync);
        _applyAsync = applyAsync;
        InitializeComponent();
        SourceInitialized += (_, _) => Themes.ThemeManager.UpdateCaption(this);
        TitleText.Text = name;
        // Invariant formatting keeps a ratio such as 1.5 written with a dot, which TryReadRatio
        // parses back unchanged.
        DownloadTextBox.Text = downloadKiB.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UploadTextBox.Text = uploadKiB.ToString(System.Globalization.CultureInfo.InvariantCulture);
        RatioTextBox.Text = ratioLimit.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_applying)
            return;
        ErrorText.Visibility = Visibility.Collapsed;
        // Short-circuit evaluation means later fields are not read once one fails, so only the
        // first error is shown and focused.
        if (!TryRead(DownloadTextBox, "Скачивание", out var download)
            || !TryRead(UploadTextBox, "Отдача", out var upload)
            || !TryReadRatio(out var ratio))
            return;

        try
        {
            SetApplying(true);
            await _applyAsync(download, upload, ratio);
        }
        catch (Exception ex)
        {
            ShowError($"Не удалось применить лимиты: {ex.Message}");
            // Returning from the catch skips setting DialogResult, so the window stays open with
            // the error; the finally block still re-enables the form.
            return;
        }
        finally
        {
            SetApplying(false);
        }

        DialogResult = true;
    }

    private bool TryRead(System.Windows.Controls.TextBox box, string label, out int value)
    {
        // NumberStyles.None rejects signs, inner spaces and group separators, so "-5" and "1 000"
        // fail; the text is trimmed first, and 0 is valid.
        if (int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out value)
            && value is >= 0 and <= MaximumLimitKiB)
            return true;
        box.Focus();
        ShowError($"{label}: целое число от 0 до {MaximumLimitKiB}. 0 — без личного лимита.");
        return false;
    }

    private bool TryReadRatio(out double ratio)
    {
        // A comma is turned into a dot so "1,5" parses as 1.5 under the invariant culture.
        var text = RatioTextBox.Text.Trim().Replace(',', '.');
        // IsFinite rejects NaN and infinity, which the parse can otherwise accept; negative values
        // fail the range check.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out ratio)
            && double.IsFinite(ratio) && ratio >= 0 && ratio <= MaximumRatio)
            return true;

        RatioTextBox.Focus();
        ShowError($"Рейтинг до паузы: число от 0 до {MaximumRatio}, например 2 или 1,5. 0 — раздача без ограничения.");
        return false;
    }

    private void SetApplying(bool applying)
    {
        _applying = applying;
        FormPanel.IsEnabled = !applying;
        CancelButton.IsEnabled = !applying;
        ApplyButton.IsEnabled = !applying;
        ApplyButton.Content = applying ? "Применение…" : "Применить";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!_applying)
            Close();
    }

    /// <summary>
    /// Only Escape is handled here; Enter gets no special handling in this window.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        e.Handled = true;
        if (!_applying)
            Close();
    }

    /// <summary>
    /// Refuses every close request, including the title-bar button, while the callback is running.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_applying)
            e.Cancel = true;
    }
}
