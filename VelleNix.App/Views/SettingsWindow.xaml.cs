/*
 * Code-behind for a modal settings dialog that loads a cloned settings object into form controls,
 * tracks edits, and writes validated changes back through a caller-supplied save delegate. The
 * constructor reads the settings and the current registry state for autostart, the .torrent
 * association and the magnet link, then hooks change events so that any later edit enables Apply.
 * Apply and Save both run ApplyAsync: TryCollect validates every field into a candidate cloned
 * from _applied, then PersistAsync makes the changed registry writes first, awaits the save
 * delegate, and undoes those writes if anything fails. _applied holds the last successfully saved
 * snapshot, and _isSaving blocks re-entry, traffic resets and closing while a save runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelleNix.App.Themes;
using VelleNix.Core;
using Microsoft.Win32;
using TextBox = System.Windows.Controls.TextBox;

namespace VelleNix.App.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Upper bound in KiB/s for the download, upload, alternate-speed and seeding-goal fields.
    /// 1,048,576 KiB/s is 1 GiB/s, and the same number is written out in the validation messages,
    /// so the two must be changed together.
    /// </summary>
    private const int MaximumLimitKiB = 1_048_576;
    /// <summary>
    /// Limit that applies to active downloads and to active seeds separately; MaximumTotalTasks
    /// limits their combined count.
    /// </summary>
    private const int MaximumQueueTasks = 100;
    /// <summary>
    /// Free-space reserve ceiling in MiB (512,000 MiB is 500 GiB); the value is interpolated into
    /// its own error message.
    /// </summary>
    private const int MaximumFreeSpaceMiB = 512_000;
    /// <summary>
    /// Traffic allowance ceiling in MiB (104,857,600 MiB is 100 TiB); the value is interpolated
    /// into its own error message.
    /// </summary>
    private const int MaximumTrafficMiB = 104_857_600;
    /// <summary>
    /// Cap for MaxActiveTotal; its message writes 200 literally, so that text must follow any
    /// change here.
    /// </summary>
    private const int MaximumTotalTasks = 200;
    /// <summary>
    /// Cap for MinSeedingMinutes (1,000,000 minutes is about 694 days); its message writes the
    /// number literally.
    /// </summary>
    private const int MaximumSeedingMinutes = 1_000_000;
    /// <summary>
    /// Headings shown above the visible page. Their order must match the _sections array built in
    /// the constructor, because ShowSection uses one index for both.
    /// </summary>
    private static readonly string[] SectionTitles =
    [
        "Раздел: Интерфейс — тема, трей и запуск",
        "Раздел: Загрузки — папка, условия старта и файлы",
        "Раздел: Очередь и рейтинг — слоты и лимит раздачи",
        "Раздел: Скорость — лимиты, экономный режим и трафик",
        "Раздел: Сеть — соединения, кэш и поиск пиров",
    ];
    /// <summary>
    /// Persists a validated candidate. It is awaited only after the registry writes, and any
    /// exception it throws triggers a rollback of those writes.
    /// </summary>
    private readonly Func<AppSettings, Task> _saveAsync;
    /// <summary>
    /// Optional. When it is null, the reset button does nothing. The settings it returns replace
    /// _applied.
    /// </summary>
    private readonly Func<Task<AppSettings>>? _resetTraffic;
    /// <summary>
    /// Last successfully saved settings, which start as a clone of the constructor argument. Each
    /// candidate is cloned from this, so fields the form never edits carry over unchanged.
    /// </summary>
    private AppSettings _applied;
    /// <summary>
    /// Theme in force when the dialog opened. OnClosing restores it if nothing was saved.
    /// </summary>
    private readonly bool _originalDarkTheme;
    /// <summary>
    /// No control edits this flag, so every candidate gets the value seen at opening.
    /// </summary>
    private readonly bool _originalAltSpeed;
    /// <summary>
    /// Registry state read at construction and updated after each successful save. PersistAsync
    /// compares the checkboxes with these to decide which registry writes to perform.
    /// </summary>
    private bool _originalAutostart;
    private bool _originalAssociation;
    private bool _originalMagnet;
    /// <summary>
    /// True while PersistAsync runs. It blocks a second apply, the traffic reset, Cancel, Escape
    /// and window closing.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Set by any edit and cleared after loading and after each save. SetSaving reads it to decide
    /// whether Apply comes back enabled.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Stays false until LoadValues has set the theme radios, so Theme_Checked does not reapply the
    /// theme for changes made during loading.
    /// </summary>
    private bool _themeReady;
    /// <summary>
    /// Becomes true after the first successful save, so OnClosing restores the saved theme rather
    /// than the opening one.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Starts empty. Section_Changed can fire during InitializeComponent, before the pages exist,
    /// and it checks for this empty array.
    /// </summary>
    private System.Windows.Controls.ScrollViewer[] _sections = [];

    /// <summary>
    /// Lets the owner see whether a save is in progress.
    /// </summary>
    public bool IsBusy => _isSaving;

    /// <summary>
    /// Throws ArgumentNullException when settings or saveAsync is null; resetTraffic may be null.
    /// The steps must run in this order: controls exist only after InitializeComponent, handlers
    /// are hooked only after values are loaded, and MarkClean then leaves Apply disabled until the
    /// first real edit.
    /// </summary>
    public SettingsWindow(AppSettings settings, Func<AppSettings, Task> saveAsync, Func<Task<AppSettings>>? resetTraffic = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(saveAsync);
        _saveAsync = saveAsync;
        _resetTraffic = resetTraffic;
        // The window works on its own clone, and the settings argument itself is not stored.
        _applied = settings.Clone();
        _originalDarkTheme = settings.DarkTheme;
        _originalAltSpeed = settings.AltSpeedLimits;
        InitializeComponent();
        // The pages are named elements created by InitializeComponent. Their order sets the index
        // shared with SectionTitles and SectionNav.
        _sections = [PageInterface, PageDownloads, PageQueue, PageSpeed, PageNetwork];
        // These three options come from the registry rather than from the settings, so the
        // checkboxes show what is actually registered.
        _originalAutostart = WindowsAutostart.IsEnabled(WindowsAutostart.AppValueName);
        _originalAssociation = TorrentFileAssociation.IsRegistered(TorrentFileAssociation.DefaultExtension, TorrentFileAssociation.ProgId);
        _originalMagnet = TorrentFileAssociation.IsProtocolRegistered(TorrentFileAssociation.MagnetScheme, TorrentFileAssociation.MagnetProgId);
        // The caption can only be restyled once the native window exists, which is why this waits
        // for SourceInitialized.
        SourceInitialized += (_, _) => ThemeManager.UpdateCaption(this);
        LoadValues(_applied);
        RefreshStateTexts();
        HookDirty(this);
        MarkClean();
        ShowSection(0);
    }

    /// <summary>
    /// Writes numbers as invariant-culture text, so TryNumber, which parses with the invariant
    /// culture, reads them back unchanged. The three registry checkboxes take the _original*
    /// fields, not the settings.
    /// </summary>
    private void LoadValues(AppSettings settings)
    {
        LightThemeRadio.IsChecked = !settings.DarkTheme;
        DarkThemeRadio.IsChecked = settings.DarkTheme;
        // Set only after both theme radios hold their values, so loading does not trigger a theme
        // switch.
        _themeReady = true;
        DirectoryTextBox.Text = settings.DownloadDirectory;
        DownloadLimitTextBox.Text = settings.DownloadLimitKiB.ToString(CultureInfo.InvariantCulture);
        UploadLimitTextBox.Text = settings.UploadLimitKiB.ToString(CultureInfo.InvariantCulture);
        MaxDownloadsTextBox.Text = settings.MaxActiveDownloads.ToString(CultureInfo.InvariantCulture);
        MaxSeedsTextBox.Text = settings.MaxActiveSeeds.ToString(CultureInfo.InvariantCulture);
        SeedRatioTextBox.Text = settings.SeedRatioLimit.ToString(CultureInfo.InvariantCulture);
        ConnectionsTextBox.Text = settings.MaximumConnections.ToString(CultureInfo.InvariantCulture);
        HalfOpenTextBox.Text = settings.MaximumHalfOpenConnections.ToString(CultureInfo.InvariantCulture);
        DiskCacheTextBox.Text = settings.DiskCacheMiB.ToString(CultureInfo.InvariantCulture);
        ListenPortTextBox.Text = settings.ListenPort.ToString(CultureInfo.InvariantCulture);
        // Port 0 means a port is chosen at every start. The checkbox is derived from that, and
        // ApplyRandomPortState then locks the port box and the random-port button.
        RandomPortCheckBox.IsChecked = settings.ListenPort == 0;
        ApplyRandomPortState();
        DhtCheckBox.IsChecked = settings.EnableDht;
        DhtNewCheckBox.IsChecked = settings.DhtForNewTorrents;
        PexCheckBox.IsChecked = settings.PeerExchange;
        // TryCollect maps these radios back with Forced checked first, then Disabled, and Enabled
        // as the fallback.
        EncryptionOffRadio.IsChecked = settings.Encryption == EncryptionMode.Disabled;
        EncryptionOnRadio.IsChecked = settings.Encryption == EncryptionMode.Enabled;
        EncryptionForcedRadio.IsChecked = settings.Encryption == EncryptionMode.Forced;
        LocalDiscoveryCheckBox.IsChecked = settings.EnableLocalPeerDiscovery;
        PortForwardCheckBox.IsChecked = settings.EnablePortForwarding;
        AltDownloadTextBox.Text = settings.AltDownloadLimitKiB.ToString(CultureInfo.InvariantCulture);
        AltUploadTextBox.Text = settings.AltUploadLimitKiB.ToString(CultureInfo.InvariantCulture);
        ScheduleCheckBox.IsChecked = settings.SpeedScheduleEnabled;
        ScheduleStartTextBox.Text = settings.ScheduleStart;
        ScheduleEndTextBox.Text = settings.ScheduleEnd;
        // ScheduleDays is a bit mask with Monday as 1 and Sunday as 64. For example, 31 means
        // Monday through Friday. TryCollect rebuilds the mask from the same bits.
        DayMonBox.IsChecked = (settings.ScheduleDays & 1) != 0;
        DayTueBox.IsChecked = (settings.ScheduleDays & 2) != 0;
        DayWedBox.IsChecked = (settings.ScheduleDays & 4) != 0;
        DayThuBox.IsChecked = (settings.ScheduleDays & 8) != 0;
        DayFriBox.IsChecked = (settings.ScheduleDays & 16) != 0;
        DaySatBox.IsChecked = (settings.ScheduleDays & 32) != 0;
        DaySunBox.IsChecked = (settings.ScheduleDays & 64) != 0;
        ResumeOnStartupCheckBox.IsChecked = settings.ResumeOnStartup;
        CloseToTrayCheckBox.IsChecked = settings.CloseToTray;
        NotifyCheckBox.IsChecked = settings.NotifyOnCompletion;
        StartPausedCheckBox.IsChecked = settings.StartPausedByDefault;
        MinFreeSpaceTextBox.Text = settings.MinFreeSpaceMiB.ToString(CultureInfo.InvariantCulture);
        WatchFolderCheckBox.IsChecked = settings.WatchFolderEnabled;
        WatchFolderTextBox.Text = settings.WatchFolderPath;
        MoveCompletedCheckBox.IsChecked = settings.MoveCompletedEnabled;
        MoveCompletedTextBox.Text = settings.MoveCompletedDirectory;
        StartMinimizedCheckBox.IsChecked = settings.StartMinimized;
        PreventSleepCheckBox.IsChecked = settings.PreventSleepWhileDownloading;
        AssociationRecheckCheckBox.IsChecked = settings.RecheckAssociationOnStartup;
        LoadQueueAndTrafficValues(settings);
        AutostartCheckBox.IsChecked = _originalAutostart;
        AssociateCheckBox.IsChecked = _originalAssociation;
        MagnetCheckBox.IsChecked = _originalMagnet;
    }

    /// <summary>
    /// The period box shows the value TrafficLedger.PeriodDays derives from the settings, not
    /// TrafficPeriodDays read directly. If the direction matches none of the three constants, no
    /// radio is checked and TryCollect stores BothDirections.
    /// </summary>
    private void LoadQueueAndTrafficValues(AppSettings settings)
    {
        MaxTotalTextBox.Text = settings.MaxActiveTotal.ToString(CultureInfo.InvariantCulture);
        SeedingPriorityCheckBox.IsChecked = settings.SeedingHasPriority;
        MinSeedingMinutesTextBox.Text = settings.MinSeedingMinutes.ToString(CultureInfo.InvariantCulture);
        MinConnectedSeedsTextBox.Text = settings.MinConnectedSeeds.ToString(CultureInfo.InvariantCulture);
        GoalUploadTextBox.Text = settings.SeedingGoalUploadKiB.ToString(CultureInfo.InvariantCulture);
        TrafficLimitTextBox.Text = settings.TrafficLimitMiB.ToString(CultureInfo.InvariantCulture);
        TrafficPeriodTextBox.Text = TrafficLedger.PeriodDays(settings).ToString(CultureInfo.InvariantCulture);
        TrafficBothRadio.IsChecked = settings.TrafficDirection == TrafficLedger.BothDirections;
        TrafficUploadRadio.IsChecked = settings.TrafficDirection == TrafficLedger.UploadedOnly;
        TrafficDownloadRadio.IsChecked = settings.TrafficDirection == TrafficLedger.DownloadedOnly;
    }

    /// <summary>
    /// Both readouts come from _applied, so they reflect the last saved or reset state, not unsaved
    /// edits. This runs in the constructor and after each save. The period start is shown as
    /// day.month.year hours:minutes.
    /// </summary>
    private void RefreshStateTexts()
    {
        TrafficHistory.Text = $"История за период: {TrafficLedger.History(_applied)} · отсчёт с {_applied.TrafficSince:dd.MM.yyyy HH:mm}";
        TrafficReadout.Text = TrafficLedger.Summary(_applied, DateTime.Now);
        // Реестр могли поменять и другой программой — состояние привязки
        // показываем из реестра, а не доверяем запомненному в настройках.
        var torrentOurs = TorrentFileAssociation.IsRegistered(TorrentFileAssociation.DefaultExtension, TorrentFileAssociation.ProgId);
        var magnetOurs = TorrentFileAssociation.IsProtocolRegistered(TorrentFileAssociation.MagnetScheme, TorrentFileAssociation.MagnetProgId);
        AssociationState.Text = $"Сейчас в реестре: .torrent — {(torrentOurs ? "с VelleNix" : "не с нами")}, magnet — {(magnetOurs ? "с VelleNix" : "не с нами")}. " +
            "Привязки уровня текущего пользователя: системные настройки других программ не меняются. " +
            "Для остальных типов файлов VelleNix придётся выбрать в параметрах Windows — молча назначить себя Windows не позволяет.";
    }

    /// <summary>
    /// An async void event handler, so its failures are caught here and shown as an error text. It
    /// is skipped during a save so that a reset cannot replace _applied while PersistAsync is
    /// running. Later candidates are cloned from the reset result.
    /// </summary>
    private async void ResetTraffic_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_resetTraffic is null || _isSaving)
            return;
        try
        {
            // Поля ввода не трогаем: пользователь мог начать что-то менять,
            // и сброс счётчика его правки не задевает.
            _applied = (await _resetTraffic()).Clone();
            TrafficHistory.Text = $"История за период: {TrafficLedger.History(_applied)} · отсчёт с {_applied.TrafficSince:dd.MM.yyyy HH:mm}";
            TrafficReadout.Text = TrafficLedger.Summary(_applied, DateTime.Now);
        }
        catch (Exception exception)
        {
            // Switches to the page that holds the reset button before the message is shown.
            NavigateTo(ResetTrafficButton);
            ShowError("Не удалось обнулить счётчик: " + exception.Message);
        }
    }

    /// <summary>
    /// A missing selection (index -1) is treated as the first page.
    /// </summary>
    private void Section_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_sections.Length == 0)
            return;
        ShowSection(Math.Max(0, SectionNav.SelectedIndex));
    }

    /// <summary>
    /// An index outside the page range is ignored. Otherwise every page except the chosen one is
    /// collapsed, and the heading is taken from the same index.
    /// </summary>
    private void ShowSection(int index)
    {
        if (_sections.Length == 0 || index < 0 || index >= _sections.Length)
            return;
        for (var i = 0; i < _sections.Length; i++)
            _sections[i].Visibility = i == index ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SectionTitle.Text = SectionTitles[index];
    }

    /// <summary>Открывает раздел, в котором лежит элемент.</summary>
    private void NavigateTo(System.Windows.DependencyObject element)
    {
        // Climbs logical parents until it reaches one of the pages. For example, a text box inside
        // PageSpeed climbs its panels to PageSpeed, which is index 3. An element that is not
        // inside any page reaches null and nothing happens.
        while (element is not null && Array.IndexOf(_sections, element) < 0)
            element = System.Windows.LogicalTreeHelper.GetParent(element);
        if (element is null)
            return;
        var index = Array.IndexOf(_sections, element);
        // Changing SelectedIndex raises Section_Changed, which shows the page. Setting the same
        // index raises no change, which is why the else branch shows the page directly.
        if (SectionNav.SelectedIndex != index)
            SectionNav.SelectedIndex = index;
        else
            // Вкладка уже выбрана — показываем её заново.
            ShowSection(index);
    }

    /// <summary>
    /// Always returns false. Its text box content is selected so the user can simply retype the
    /// value.
    /// </summary>
    private bool Fail(System.Windows.FrameworkElement field, string message)
    {
        NavigateTo(field);
        field.Focus();
        if (field is TextBox textBox)
            textBox.SelectAll();
        ShowError(message);
        return false;
    }

    /// <summary>
    /// Recursive walk over the logical tree. GetChildren can also return plain content such as
    /// strings, which OfType filters out. Radio buttons need only Checked, because checking one in
    /// a group is the change. This must run once only, since a second call would subscribe every
    /// handler twice.
    /// </summary>
    private void HookDirty(System.Windows.DependencyObject root)
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>())
        {
            if (child is TextBox textBox)
                textBox.TextChanged += (_, _) => MarkDirty();
            else if (child is System.Windows.Controls.CheckBox toggle)
            {
                // Ticking and unticking both count as an edit.
                toggle.Checked += (_, _) => MarkDirty();
                toggle.Unchecked += (_, _) => MarkDirty();
            }
            else if (child is System.Windows.Controls.RadioButton radio)
                radio.Checked += (_, _) => MarkDirty();
            // Recurses into every child, including the controls themselves, so fields nested in
            // panels are reached.
            HookDirty(child);
        }
    }

    /// <summary>
    /// SetSaving(false) later recomputes Apply from _dirty, so a save does not leave Apply enabled
    /// by mistake.
    /// </summary>
    private void MarkDirty()
    {
        _dirty = true;
        ApplyButton.IsEnabled = true;
    }

    private void MarkClean()
    {
        _dirty = false;
        ApplyButton.IsEnabled = false;
    }

    /// <summary>
    /// Previews the chosen theme immediately. It reads DarkThemeRadio rather than the sender, so
    /// either radio's Checked event gives the same result. The preview is saved only by Apply or
    /// Save, and OnClosing otherwise reverts it.
    /// </summary>
    private void Theme_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_themeReady)
            ThemeManager.Apply(DarkThemeRadio.IsChecked == true);
    }

    /// <summary>
    /// The dialog opens at the current text only if that names an existing directory; GetFullPath
    /// turns a relative path into an absolute one. Unlike BrowseFolder, this ticks no checkbox,
    /// because the download folder has none.
    /// </summary>
    private void BrowseDirectory_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Выберите папку загрузки по умолчанию",
                Multiselect = false
            };
            var current = DirectoryTextBox.Text.Trim();
            if (Directory.Exists(current))
                dialog.InitialDirectory = Path.GetFullPath(current);
            if (dialog.ShowDialog(this) == true)
                DirectoryTextBox.Text = dialog.FolderName;
        }
        catch (Exception exception)
        {
            NavigateTo(DirectoryTextBox);
            ShowError("Не удалось выбрать папку: " + exception.Message);
        }
    }

    private void BrowseWatchFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        => BrowseFolder(WatchFolderTextBox, "Выберите папку с торрент-файлами", WatchFolderCheckBox);

    private void BrowseMoveCompleted_Click(object sender, System.Windows.RoutedEventArgs e)
        => BrowseFolder(MoveCompletedTextBox, "Выберите папку для завершённых загрузок", MoveCompletedCheckBox);

    /// <summary>
    /// Cancelling the dialog returns early, leaving the text and the checkbox unchanged.
    /// </summary>
    private void BrowseFolder(TextBox target, string title, System.Windows.Controls.CheckBox enable)
    {
        try
        {
            var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
            var current = target.Text.Trim();
            if (Directory.Exists(current))
                dialog.InitialDirectory = Path.GetFullPath(current);
            if (dialog.ShowDialog(this) != true)
                return;
            target.Text = dialog.FolderName;
            // Выбранный путь сам включает функцию: отсутствие галки при
            // заполненном поле — то, что сбивало с толку.
            enable.IsChecked = true;
        }
        catch (Exception exception)
        {
            NavigateTo(target);
            ShowError("Не удалось выбрать папку: " + exception.Message);
        }
    }

    /// <summary>
    /// Keeps the window open. Failures surface through the error text set inside ApplyAsync.
    /// </summary>
    private async void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
        => await ApplyAsync();

    /// <summary>
    /// The IsLoaded guard ignores the toggle made by LoadValues during construction, because that
    /// code already set the text itself. Ticking writes "0" so the text and the checkbox agree.
    /// </summary>
    private void RandomPort_Toggled(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsLoaded)
            return;
        if (RandomPortCheckBox.IsChecked == true)
        {
            ListenPortTextBox.Text = "0";
        }
        else if (ListenPortTextBox.Text.Trim() is "0" or "")
        {
            // Свободный порт подставляем, только когда поле пустое или всё ещё
            // нулевое. Заданный пользователем порт не трогаем.
            ListenPortTextBox.Text = FreePort().ToString(CultureInfo.InvariantCulture);
        }
        ApplyRandomPortState();
        MarkDirty();
    }

    /// <summary>
    /// Picks a free port and unticks the random option, so an explicit number is saved. If FreePort
    /// finds nothing, the box shows 0, which is also what gets saved.
    /// </summary>
    private void RandomPort_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ListenPortTextBox.Text = FreePort().ToString(CultureInfo.InvariantCulture);
        RandomPortCheckBox.IsChecked = false;
        ApplyRandomPortState();
        MarkDirty();
    }

    private void ApplyRandomPortState()
    {
        var random = RandomPortCheckBox.IsChecked == true;
        ListenPortTextBox.IsEnabled = !random;
        RandomPortButton.IsEnabled = !random;
    }

    /// <summary>Случайный порт, который реально свободен: бросить номер наудачу
    /// мало — назначенный занятому слушателю будет молча не работать.</summary>
    private static int FreePort()
    {
        // Tries up to 20 random ports from 10000 to 65000, because the upper bound of Random.Next
        // is exclusive. A port counts as free if a listener on all IPv4 addresses can start. Any
        // exception, such as the port already being in use, moves on to the next attempt.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var port = Random.Shared.Next(10000, 65001);
            try
            {
                using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, port);
                listener.Start();
                listener.Stop();
                return port;
            }
            catch
            {
            }
        }
        return 0; // не нашли свободный — отдаём выбор порта системе
    }

    /// <summary>
    /// Reports both the result of WindowsFirewall.EnsureRule and any failure in FirewallState, not
    /// in the shared error text.
    /// </summary>
    private void Firewall_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
        {
            FirewallState.Text = "Не удалось определить путь к программе.";
            return;
        }
        try
        {
            FirewallState.Text = WindowsFirewall.EnsureRule(exe);
        }
        catch (Exception exception)
        {
            FirewallState.Text = "Не удалось добавить правило: " + exception.Message;
        }
    }

    /// <summary>
    /// Setting DialogResult closes the modal dialog, which happens only after a successful save. On
    /// failure the window stays open with its error shown.
    /// </summary>
    private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (await ApplyAsync())
            DialogResult = true;
    }

    /// <summary>
    /// Clears any earlier error before validating. It returns false on re-entry, on the first
    /// failed check, or on a persist failure.
    /// </summary>
    private async Task<bool> ApplyAsync()
    {
        if (_isSaving)
            return false;
        ErrorText.Visibility = System.Windows.Visibility.Collapsed;
        if (!TryCollect(out var candidate))
            return false;
        return await PersistAsync(candidate);
    }

    /// <summary>
    /// Checks run top to bottom and stop at the first failure, so only one error is shown at a
    /// time. The candidate fields are assigned only after every check passes; on failure the caller
    /// receives the unchanged clone.
    /// </summary>
    private bool TryCollect(out AppSettings candidate)
    {
        candidate = _applied.Clone();

        var directory = DirectoryTextBox.Text.Trim();
        // Requires an absolute path, so "Downloads" and "\Downloads" are both rejected.
        // GetFullPath then normalises it, turning "C:\a\..\b" into "C:\b". The folder does not
        // have to exist; only an existing file at that path is rejected.
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
        {
            Fail(DirectoryTextBox, "Укажите полный путь к папке загрузки, например C:\\Downloads.");
            return false;
        }
        directory = Path.GetFullPath(directory);
        if (File.Exists(directory))
        {
            Fail(DirectoryTextBox, "Путь загрузки указывает на файл. Выберите папку.");
            return false;
        }

        // Each call's min and max are repeated in its message text, so a change to a range needs
        // both.
        if (!TryNumber(DownloadLimitTextBox, "Скорость загрузки", 0, MaximumLimitKiB, out var downloadLimit, "целое число от 0 до 1048576 КиБ/с, 0 — без ограничений"))
            return false;
        if (!TryNumber(UploadLimitTextBox, "Скорость отдачи", 0, MaximumLimitKiB, out var uploadLimit, "целое число от 0 до 1048576 КиБ/с, 0 — без ограничений"))
            return false;
        if (!TryNumber(MaxDownloadsTextBox, "Активные загрузки", 0, MaximumQueueTasks, out var maxDownloads, "от 0 до 100, 0 — без ограничений"))
            return false;
        if (!TryNumber(MaxSeedsTextBox, "Активные раздачи", 0, MaximumQueueTasks, out var maxSeeds, "от 0 до 100, 0 — без ограничений"))
            return false;
        if (!TryRatio(SeedRatioTextBox, "Раздавать до рейтинга", out var ratio))
            return false;
        if (!TryNumber(ConnectionsTextBox, "Соединений всего", 10, 5000, out var connections, "от 10 до 5000"))
            return false;
        if (!TryNumber(HalfOpenTextBox, "Полуоткрытых соединений", 1, 128, out var halfOpen, "от 1 до 128"))
            return false;
        if (!TryNumber(DiskCacheTextBox, "Дисковый кэш", 0, 2047, out var diskCache, "от 0 до 2047"))
            return false;
        // The port is validated even when the random option is ticked; the box holds "0" then,
        // which passes.
        if (!TryNumber(ListenPortTextBox, "Порт слушателя", 0, 65535, out var listenPort, "от 0 до 65535, 0 — случайный"))
            return false;
        if (!TryNumber(AltDownloadTextBox, "Экономный режим: скачивание", 0, MaximumLimitKiB, out var altDownload, "от 0 до 1048576"))
            return false;
        if (!TryNumber(AltUploadTextBox, "Экономный режим: отдача", 0, MaximumLimitKiB, out var altUpload, "от 0 до 1048576"))
            return false;
        if (!TryNumber(MinFreeSpaceTextBox, "Запас свободного места", 0, MaximumFreeSpaceMiB, out var minFreeSpace, $"от 0 до {MaximumFreeSpaceMiB} МиБ, 0 — не проверять"))
            return false;
        if (!TryNumber(TrafficLimitTextBox, "Лимит трафика", 0, MaximumTrafficMiB, out var trafficLimit, $"от 0 до {MaximumTrafficMiB} МиБ, 0 — без ограничения"))
            return false;
        if (!TryNumber(TrafficPeriodTextBox, "Период учёта трафика", 1, 3650, out var trafficPeriod, "от 1 до 3650 дней"))
            return false;
        if (!TryNumber(MaxTotalTextBox, "Активных всего", 0, MaximumTotalTasks, out var maxTotal, "от 0 до 200, 0 — без ограничений"))
            return false;
        if (!TryNumber(MinSeedingMinutesTextBox, "Минимальное время раздачи", 0, MaximumSeedingMinutes, out var minSeeding, "от 0 до 1000000 минут, 0 — без условия"))
            return false;
        if (!TryNumber(MinConnectedSeedsTextBox, "Минимум сидов", 0, 1000, out var minSeeds, "от 0 до 1000, 0 — без условия"))
            return false;
        if (!TryNumber(GoalUploadTextBox, "Отдача при достигнутой цели", 0, MaximumLimitKiB, out var goalUpload, "от 0 до 1048576 КиБ/с, 0 — останавливать раздачу"))
            return false;
        // The watch folder is checked only when the option is enabled, and then it must already
        // exist. When disabled, the trimmed text is saved as it stands.
        var watchEnabled = WatchFolderCheckBox.IsChecked == true;
        var watchPath = WatchFolderTextBox.Text.Trim();
        if (watchEnabled)
        {
            if (!Path.IsPathFullyQualified(watchPath) || !Directory.Exists(watchPath))
            {
                Fail(WatchFolderTextBox, "Выберите существующую папку с .torrent — иначе следить не за чем.");
                return false;
            }
            watchPath = Path.GetFullPath(watchPath);
        }
        var moveEnabled = MoveCompletedCheckBox.IsChecked == true;
        var moveDirectory = MoveCompletedTextBox.Text.Trim();
        // Unlike the watch folder, the completion folder need not exist; it is rejected only if it
        // is not absolute or names a file.
        if (moveEnabled)
        {
            if (!Path.IsPathFullyQualified(moveDirectory))
            {
                Fail(MoveCompletedTextBox, "Укажите полный путь к папке для завершённых загрузок, например D:\\Archive.");
                return false;
            }
            if (File.Exists(moveDirectory))
            {
                Fail(MoveCompletedTextBox, "Путь завершённых указывает на файл. Выберите папку.");
                return false;
            }
            moveDirectory = Path.GetFullPath(moveDirectory);
        }
        var scheduleStart = ScheduleStartTextBox.Text.Trim();
        var scheduleEnd = ScheduleEndTextBox.Text.Trim();
        // Both times are parsed even when the schedule is off, so malformed text blocks saving in
        // either case. Either failure points at the start field.
        if (!SpeedSchedule.TryParse(scheduleStart, out var startMinute) ||
            !SpeedSchedule.TryParse(scheduleEnd, out var endMinute))
        {
            Fail(ScheduleStartTextBox, "Время планировщика нужно в формате ЧЧ:ММ, например 23:00 и 08:30.");
            return false;
        }
        // Equal times such as 23:00 and 23:00 are rejected only while the schedule is enabled.
        if (ScheduleCheckBox.IsChecked == true && startMinute == endMinute)
        {
            Fail(ScheduleStartTextBox, "Начало и окончание не должны совпадать — иначе окно экономного режима пустое.");
            return false;
        }
        // Same bit layout as LoadValues. For example, Monday, Wednesday and Friday give 1 + 4 + 16
        // = 21.
        var scheduleDays = (DayMonBox.IsChecked == true ? 1 : 0)
                         | (DayTueBox.IsChecked == true ? 2 : 0)
                         | (DayWedBox.IsChecked == true ? 4 : 0)
                         | (DayThuBox.IsChecked == true ? 8 : 0)
                         | (DayFriBox.IsChecked == true ? 16 : 0)
                         | (DaySatBox.IsChecked == true ? 32 : 0)
                         | (DaySunBox.IsChecked == true ? 64 : 0);
        if (ScheduleCheckBox.IsChecked == true && scheduleDays == 0)
        {
            NavigateTo(ScheduleCheckBox);
            ShowError("Для планировщика нужен хотя бы один день недели.");
            return false;
        }

        candidate.DownloadDirectory = directory;
        candidate.DownloadLimitKiB = downloadLimit;
        candidate.UploadLimitKiB = uploadLimit;
        candidate.ResumeOnStartup = ResumeOnStartupCheckBox.IsChecked == true;
        candidate.DarkTheme = DarkThemeRadio.IsChecked == true;
        candidate.MaxActiveDownloads = maxDownloads;
        candidate.MaxActiveSeeds = maxSeeds;
        candidate.SeedRatioLimit = ratio;
        candidate.CloseToTray = CloseToTrayCheckBox.IsChecked == true;
        candidate.NotifyOnCompletion = NotifyCheckBox.IsChecked == true;
        candidate.MaximumConnections = connections;
        candidate.MaximumHalfOpenConnections = halfOpen;
        candidate.DiskCacheMiB = diskCache;
        // 0 — просьба выбрать свободный порт при каждом запуске.
        candidate.ListenPort = RandomPortCheckBox.IsChecked == true ? 0 : listenPort;
        candidate.EnableDht = DhtCheckBox.IsChecked == true;
        candidate.DhtForNewTorrents = DhtNewCheckBox.IsChecked == true;
        candidate.PeerExchange = PexCheckBox.IsChecked == true;
        // Forced wins, then Disabled, and anything else becomes Enabled.
        candidate.Encryption = EncryptionForcedRadio.IsChecked == true ? EncryptionMode.Forced
                             : EncryptionOffRadio.IsChecked == true ? EncryptionMode.Disabled
                             : EncryptionMode.Enabled;
        candidate.EnableLocalPeerDiscovery = LocalDiscoveryCheckBox.IsChecked == true;
        candidate.EnablePortForwarding = PortForwardCheckBox.IsChecked == true;
        candidate.AltSpeedLimits = _originalAltSpeed;
        candidate.AltDownloadLimitKiB = altDownload;
        candidate.AltUploadLimitKiB = altUpload;
        candidate.SpeedScheduleEnabled = ScheduleCheckBox.IsChecked == true;
        candidate.ScheduleStart = scheduleStart;
        candidate.ScheduleEnd = scheduleEnd;
        candidate.ScheduleDays = scheduleDays;
        candidate.StartPausedByDefault = StartPausedCheckBox.IsChecked == true;
        candidate.MinFreeSpaceMiB = minFreeSpace;
        candidate.WatchFolderEnabled = watchEnabled;
        candidate.WatchFolderPath = watchPath;
        candidate.MoveCompletedEnabled = moveEnabled;
        candidate.MoveCompletedDirectory = moveDirectory;
        candidate.StartMinimized = StartMinimizedCheckBox.IsChecked == true;
        candidate.PreventSleepWhileDownloading = PreventSleepCheckBox.IsChecked == true;
        // Stores what the checkboxes ask for; the matching registry writes are made in
        // PersistAsync.
        candidate.AssociateTorrentFiles = AssociateCheckBox.IsChecked == true;
        candidate.AssociateMagnetLinks = MagnetCheckBox.IsChecked == true;
        candidate.RecheckAssociationOnStartup = AssociationRecheckCheckBox.IsChecked == true;
        candidate.TrafficLimitMiB = trafficLimit;
        candidate.TrafficPeriodDays = trafficPeriod;
        // When neither the upload nor the download radio is checked, BothDirections is stored.
        candidate.TrafficDirection = TrafficUploadRadio.IsChecked == true ? TrafficLedger.UploadedOnly
            : TrafficDownloadRadio.IsChecked == true ? TrafficLedger.DownloadedOnly : TrafficLedger.BothDirections;
        candidate.MaxActiveTotal = maxTotal;
        candidate.SeedingHasPriority = SeedingPriorityCheckBox.IsChecked == true;
        candidate.MinSeedingMinutes = minSeeding;
        candidate.MinConnectedSeeds = minSeeds;
        candidate.SeedingGoalUploadKiB = goalUpload;
        return true;
    }

    /// <summary>
    /// Only the registry options whose checkbox differs from the stored state are written, in list
    /// order. If one write throws, the earlier ones are undone, the checkboxes are re-read from the
    /// registry, and the save delegate is never called. ConfigureAwait(true) brings the
    /// continuation back to the UI thread, which the control updates after the save need.
    /// </summary>
    private async Task<bool> PersistAsync(AppSettings candidate)
    {
        var exe = Environment.ProcessPath;
        // Записи в реестр идут до записи настроек: если сохранить не удастся,
        // их ещё можно откатить.
        var registry = new List<(string, Action, Action)>();
        // Each entry holds a label for messages, a write of the new value and an undo. The undo
        // lambdas read the _original* fields when they run; since rollback happens before those
        // fields are updated, they restore the state from before this save.
        var autostart = AutostartCheckBox.IsChecked == true;
        if (autostart != _originalAutostart)
            registry.Add(("автозапуск",
                () => WindowsAutostart.Set(autostart, exe!, WindowsAutostart.AppValueName),
                () => WindowsAutostart.Set(_originalAutostart, exe!, WindowsAutostart.AppValueName)));
        var torrent = AssociateCheckBox.IsChecked == true;
        if (torrent != _originalAssociation)
            registry.Add(("ассоциацию .torrent",
                () => TorrentFileAssociation.Set(torrent, exe!, TorrentFileAssociation.DefaultExtension, TorrentFileAssociation.ProgId),
                () => TorrentFileAssociation.Set(_originalAssociation, exe!, TorrentFileAssociation.DefaultExtension, TorrentFileAssociation.ProgId)));
        var magnet = MagnetCheckBox.IsChecked == true;
        if (magnet != _originalMagnet)
            registry.Add(("привязку magnet",
                () => TorrentFileAssociation.SetProtocol(magnet, exe!, TorrentFileAssociation.MagnetScheme, TorrentFileAssociation.MagnetProgId),
                () => TorrentFileAssociation.SetProtocol(_originalMagnet, exe!, TorrentFileAssociation.MagnetScheme, TorrentFileAssociation.MagnetProgId)));
        // Disables the form before the first registry write, so nothing can be edited while writes
        // are in flight.
        SetSaving(true);
        var applied = new List<(string Name, Action Undo)>();
        try
        {
            foreach (var (name, set, undo) in registry)
            {
                try { set(); }
                catch (Exception exception)
                {
                    // Undoes the writes that already succeeded, in reverse order, and then shows
                    // real registry state before reporting the error.
                    RollBack(applied);
                    RestoreCheckBox(name);
                    // Opens the page that holds the .torrent association checkbox, whichever of
                    // the three writes failed.
                    NavigateTo(AssociateCheckBox);
                    ShowError("Не удалось изменить " + name + ": " + exception.Message);
                    return false;
                }
                applied.Add((name, undo));
            }
            await _saveAsync(candidate).ConfigureAwait(true);
            // The new states become the baseline only after the save succeeded, so the next save
            // compares with them.
            _originalAutostart = autostart;
            _originalAssociation = torrent;
            _originalMagnet = magnet;
            // Keeps a clone, so later changes to the candidate object do not alter _applied.
            _applied = candidate.Clone();
            // This flag tells OnClosing to bring back the saved theme instead of the one that was
            // active when the dialog opened.
            _saved = true;
            // Apply stays disabled until the next edit, and the readouts now reflect the saved
            // state.
            MarkClean();
            RefreshStateTexts();
            return true;
        }
        catch (Exception exception)
        {
            // The save itself failed, so every registry write made in this call is undone.
            RollBack(applied);
            RestoreCheckBox("настройки");
            ShowError("Не удалось сохранить настройки: " + exception.Message);
            return false;
        }
        finally
        {
            SetSaving(false);
        }
    }

    /// <summary>Запись в реестр уже прошла, настройки — нет. Откат — повтор
    /// операции с прежним значением того же свойства.</summary>
    private static void RollBack(List<(string Name, Action Undo)> applied)
    {
        for (var i = applied.Count - 1; i >= 0; i--)
        {
            try
            {
                applied[i].Undo();
            }
            catch
            {
                // откат лучшего усилия
            }
        }
    }

    /// <summary>Галки привязаны к реестру: снятая при неудачной записи остаётся
    /// нажатой, и следующее «Сохранить» ничего не сделает, а настройки сохранит.</summary>
    private void RestoreCheckBox(string label)
    {
        AutostartCheckBox.IsChecked = WindowsAutostart.IsEnabled(WindowsAutostart.AppValueName);
        AssociateCheckBox.IsChecked = TorrentFileAssociation.IsRegistered(TorrentFileAssociation.DefaultExtension, TorrentFileAssociation.ProgId);
        MagnetCheckBox.IsChecked = TorrentFileAssociation.IsProtocolRegistered(TorrentFileAssociation.MagnetScheme, TorrentFileAssociation.MagnetProgId);
    }

    /// <summary>
    /// The URI is opened through the shell so that Windows routes it to its settings page.
    /// </summary>
    private void DefaultApps_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TorrentFileAssociation.DefaultAppsUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            NavigateTo(DefaultAppsButton);
            ShowError("Не удалось открыть параметры Windows: " + exception.Message);
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-5", "+3", "1 000" and "2.5" all fail, though
    /// surrounding spaces are trimmed first. Values too large for an int fail to parse as well. On
    /// failure the out value is 0.
    /// </summary>
    private bool TryNumber(TextBox box, string label, int min, int max, out int value, string range)
    {
        if (int.TryParse(box.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max)
            return true;
        value = 0;
        Fail(box, label + ": целое число " + range + ".");
        return false;
    }

    /// <summary>
    /// The comma is turned into a dot, so "1,5" reads as 1.5, while "1,000" becomes 1.000, which is
    /// 1. NumberStyles.Float also accepts exponents, so "1e2" passes as 100. IsFinite rejects
    /// infinity and NaN.
    /// </summary>
    private bool TryRatio(TextBox box, string label, out double value)
    {
        if (double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) && double.IsFinite(value) && value >= 0 && value <= 1000)
            return true;
        value = 0;
        Fail(box, label + ": число от 0 до 1000, например 2 или 1,5. 0 — не ограничивать.");
        return false;
    }

    /// <summary>
    /// Disables the whole form and the page list while saving. Apply returns only if edits remain,
    /// and the Save label changes to show progress.
    /// </summary>
    private void SetSaving(bool isSaving)
    {
        _isSaving = isSaving;
        FormPanel.IsEnabled = !isSaving;
        SectionNav.IsEnabled = !isSaving;
        CancelButton.IsEnabled = !isSaving;
        ApplyButton.IsEnabled = !isSaving && _dirty;
        SaveButton.IsEnabled = !isSaving;
        SaveButton.Content = isSaving ? "Сохранение…" : "Сохранить";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Closing is refused during a save, and OnClosing enforces the same rule for any other close
    /// request.
    /// </summary>
    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_isSaving)
            Close();
    }

    /// <summary>
    /// Preview events see keys before the focused control does. Escape during a save falls through
    /// unhandled. PageUp and PageDown are clamped to the page range, so PageDown on the last page
    /// (index 4) stays there, and PageUp with no selection (-1) moves to page 0. The key is marked
    /// handled even at the ends, so the focused control never receives it.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape && !_isSaving)
        {
            e.Handled = true;
            Close();
            return;
        }
        if (e.Key == System.Windows.Input.Key.PageDown || e.Key == System.Windows.Input.Key.PageUp)
        {
            var step = e.Key == System.Windows.Input.Key.PageDown ? 1 : -1;
            var target = Math.Clamp(SectionNav.SelectedIndex + step, 0, _sections.Length - 1);
            if (target != SectionNav.SelectedIndex)
                SectionNav.SelectedIndex = target;
            e.Handled = true;
        }
    }

    /// <summary>
    /// The base runs first so other Closing handlers can cancel. If anything cancelled the close,
    /// the theme is left as it is.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_isSaving)
            e.Cancel = true;
        // Closing takes back a theme previewed by the radios and not saved.
        if (!e.Cancel)
            ThemeManager.Apply(_saved ? _applied.DarkTheme : _originalDarkTheme);
    }
}
