/*
 * Runs the WPF application as one instance per data directory. It names a local mutex from a hash
 * of the per-user data path and exits with a notice if another process holds it. Otherwise it
 * builds and initializes the torrent service and the main window. OnExit releases the mutex only
 * when this process acquired it.
 */
using VelleNix.Core;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
namespace VelleNix.App;

public partial class App : Application
{
    private Mutex? instanceMutex;
    private bool ownsMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuaviFen", "VelleNix");
        // Keeps only the first 16 of the 64 hex characters, so the mutex name stays short and
        // holds no path separators.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataDirectory)))[..16];
        // ownsMutex comes back true only when this call created the mutex and took ownership.
        instanceMutex = new Mutex(true, $@"Local\VelleNix-{hash}", out ownsMutex);
        // Второй запуск для того же каталога данных — выходим, показав сообщение.
        if (!ownsMutex)
        {
            MessageBox.Show(
                "VelleNix уже запущен. Откройте его окно на панели задач.",
                "VelleNix", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Exceptions from service setup are caught here, because async void would otherwise let
        // them escape to the dispatcher.
        try
        {
            var service = new TorrentService(dataDirectory, false);
            await service.InitializeAsync();
            MainWindow = new MainWindow(service);
            // StartMinimized starts in the tray: the window shows from the tray icon.
            if (!service.Settings.StartMinimized) MainWindow.Show();
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Не удалось открыть приложение: {exception.Message}",
                "VelleNix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws on a mutex this process never owned, so a second instance skips it
        // and only disposes.
        if (ownsMutex)
        {
            instanceMutex?.ReleaseMutex();
        }
        instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
