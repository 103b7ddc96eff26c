/*
 * Builds an informational dialog that shows the program version, a row of chips for other product
 * names and a status summary read once when the window is constructed. The summary combines the
 * tray setting from the passed settings, the autostart entry read through WindowsAutostart, and
 * the .torrent and magnet bindings read through TorrentFileAssociation, followed by the data
 * directory. The summary is not refreshed while the window stays open. The site button asks the
 * shell to open the site address and reports any failure inside the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using VelleNix.App.Themes;
using VelleNix.Core;

namespace VelleNix.App.Views;

public partial class AboutWindow : Window
{
    public const string SiteUrl = "https://vendor.example/";

    private static readonly string[] OtherProducts =
    {
        "QuaviFen Monitor", "QuaviFen NetDiag", "QuaviFen Uninstaller",
        "QuaviFen Video Downloader", "QuaviFen Power Reminder",
    };

    public static string ProductVersion =>
        typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "неизвестна";

    public AboutWindow(AppSettings settings, string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(settings);
        InitializeComponent();
        // SourceInitialized fires once the native window exists, so the caption is updated only
        // after there is a handle to apply it to.
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);
        VersionLine.Text = "Версия " + ProductVersion;

        // One style is looked up once and shared by every chip; FindResource throws if the key is
        // not found in the resources.
        var chipStyle = (Style)FindResource("ProductChip");
        foreach (string product in OtherProducts)
        {
            ProductChips.Children.Add(new Border
            {
                Style = chipStyle,
                Child = new TextBlock { Text = product, FontSize = 11 },
            });
        }

        BackgroundLine.Text =
            "Значок в трее: " + (settings.CloseToTray
                ? "включён — закрытие окна прячет программу, загрузки продолжаются."
                : "выключен — закрытие окна завершает программу.") +
            " Автозапуск при входе в Windows: " +
            (WindowsAutostart.IsEnabled(WindowsAutostart.AppValueName) ? "включён" : "выключен") + ".";

        AssociationLine.Text =
            "Привязка к системе: .torrent — " +
            (TorrentFileAssociation.IsRegistered(TorrentFileAssociation.DefaultExtension, TorrentFileAssociation.ProgId)
                ? "с VelleNix" : "не с VelleNix") +
            ", magnet — " +
            (TorrentFileAssociation.IsProtocolRegistered(TorrentFileAssociation.MagnetScheme, TorrentFileAssociation.MagnetProgId)
                ? "с VelleNix" : "не с VelleNix") + ".";

        DataLine.Text = "Настройки, список загрузок и кэш хранятся только на этом компьютере: " + dataDirectory;
    }

    private void Site_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell pick the default browser for the address instead of
            // starting it as an executable.
            Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Failures are shown in the window's notice line instead of propagating out of the
            // click handler.
            NoticeLine.Text = $"Не удалось открыть браузер: {ex.Message}";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
