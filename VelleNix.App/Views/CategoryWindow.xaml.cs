using VelleNix.App.Themes;
using VelleNix.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelleNix.App.Views;

/// <summary>Выбор категории торрента.</summary>
public partial class CategoryWindow : Window
{
    readonly Func<string, Task> _applyAsync;
    bool _applying;

    public CategoryWindow(string name, string current, IEnumerable<string> existing,
        Func<string, Task> applyAsync)
    {
        // existing is enumerated below to fill the list, so a null list is rejected before any
        // control is built.
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(applyAsync);
        _applyAsync = applyAsync;

        InitializeComponent();
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);

        TitleText.Text = name;
        foreach (string category in existing)
            CategoryBox.Items.Add(category);
        CategoryBox.Text = current;   // возможный «свой» вариант, не из списка
    }

    async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The dialog stays open while the callback runs, so a second click would start another
        // apply of the same category.
        if (_applying) return;      // повторный клик по незакрывшемуся диалогу: второй запуск
        ErrorText.Visibility = Visibility.Collapsed;

        string name;
        // Normalize throws ArgumentException for a name it rejects; its message is shown to the
        // user as is.
        try { name = CategoryName.Normalize(CategoryBox.Text); }
        catch (ArgumentException ex)
        {
            CategoryBox.Focus();
            ShowError(ex.Message);
            return;
        }

        try
        {
            SetApplying(true);
            // The dialog closes only when the callback finishes without throwing; on failure it
            // stays open with the error shown.
            await _applyAsync(name);
        }
        catch (Exception ex)
        {
            ShowError("Не удалось применить категорию: " + ex.Message);
            return;
        }
        finally
        {
            // The finally re-enables the form on both success and failure, so after an error the
            // user can edit and retry.
            SetApplying(false);
        }
        DialogResult = true;
    }

    void SetApplying(bool applying)
    {
        _applying = applying;
        FormPanel.IsEnabled = !applying;
        CancelButton.IsEnabled = !applying;
        ApplyButton.IsEnabled = !applying;
        ApplyButton.Content = applying ? "Сохранение…" : "Применить";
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

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the dialog without applying, and is swallowed so the focused control does
        // not also act on it.
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        if (!_applying)
            Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closing while the callback is running is cancelled, which also blocks the title-bar
        // close button and Alt+F4.
        if (_applying) e.Cancel = true;   // закрытие на полпути рвёт применение
    }
}
