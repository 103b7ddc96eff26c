using System.Windows;
using VelleNix.App.Themes;

namespace VelleNix.App.Views;

public partial class AssociationOfferWindow : Window
{
    /// <summary>
    /// Спрашиваем только при первом запуске и только если ни .torrent, ни magnet ещё не привязаны.
    /// </summary>
    public static bool ShouldAsk(bool firstRun, bool torrentAlreadyBound, bool magnetAlreadyBound) =>
        firstRun && !torrentAlreadyBound && !magnetAlreadyBound;

    public AssociationOfferWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);
    }

    /// <summary>
    /// Setting DialogResult closes the modal dialog and returns true to the caller.
    /// </summary>
    private void Accept_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>
    /// "Later" returns false; whether the offer comes back depends only on the firstRun value the
    /// caller passes to ShouldAsk.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
