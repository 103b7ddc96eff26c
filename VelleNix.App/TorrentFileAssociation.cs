/*
 * Registers or removes the program as the per-user handler for .torrent files and the magnet
 * scheme, writing keys under the current user's Software\Classes. Set and SetProtocol both go
 * through SetHandler. It writes a ProgId key with a description, an icon and an open command, then
 * points the extension or scheme key at that ProgId. The query methods read the same keys back.
 * Every change ends with a shell notification so Explorer picks up the new association.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace VelleNix.App;

/// <summary>
/// Ассоциация .torrent с программой через HKCU\Software\Classes — без прав администратора.
/// </summary>
public static class TorrentFileAssociation
{
    public const string ProgId = "VelleNix.Torrent";
    public const string MagnetProgId = "VelleNix.Magnet";
    public const string DefaultExtension = ".torrent";
    public const string MagnetScheme = "magnet";
    public const string DefaultAppsUri = "ms-settings:defaultapps";

    private const string ClassesRoot = @"Software\Classes";
    /// <summary>
    /// SHChangeNotify event and flag announcing that file associations changed.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_FLUSH = 0x1000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    /// <summary>Наш ли обработчик у расширения: запись расширения указывает на свой ProgId.</summary>
    public static bool IsRegistered(string extension = DefaultExtension, string progId = ProgId) =>
        PointsTo($@"{ClassesRoot}\{extension}", progId);

    /// <summary>Наш ли обработчик у протокола: запись <c>magnet:</c> указывает на свой ProgId.</summary>
    public static bool IsProtocolRegistered(string scheme = MagnetScheme, string progId = MagnetProgId) =>
        PointsTo($@"{ClassesRoot}\{scheme}", progId);

    private static bool PointsTo(string keyPath, string progId)
    {
        using var key = Registry.CurrentUser.OpenSubKey(keyPath);
        // The key's default value is compared case-insensitively; a missing key or value reads as
        // null and gives false.
        return string.Equals(key?.GetValue(null) as string, progId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Сырая команда открытия, записанная для обработчика.</summary>
    public static string? Command(string progId = ProgId)
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"{ClassesRoot}\{progId}\shell\open\command");
        return key?.GetValue(null) as string;
    }

    /// <summary>Без признака <c>URL Protocol</c> схему браузер не распознаёт и молча отбрасывает.</summary>
    public static bool HasUrlProtocolMarker(string scheme = MagnetScheme)
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"{ClassesRoot}\{scheme}");
        return key?.GetValue("URL Protocol") is string;
    }

    public static void Set(bool enabled, string exePath,
        string extension = DefaultExtension, string progId = ProgId) =>
        SetHandler(enabled, exePath, extension, progId, "Файл торрента VelleNix", false);

    public static void SetProtocol(bool enabled, string exePath,
        string scheme = MagnetScheme, string progId = MagnetProgId) =>
        SetHandler(enabled, exePath, scheme, progId, "Ссылка magnet VelleNix", true);

    /// <summary>
    /// Привязывает формат к программе или снимает привязку.
    /// </summary>
    private static void SetHandler(bool enabled, string exePath, string handle, string progId, string description, bool protocol)
    {
        // Only enabling needs a path; removal works without one.
        if (enabled && string.IsNullOrWhiteSpace(exePath))
            throw new ArgumentException("Не известен путь к программе — привязать нельзя.");

        var extensionPath = $@"{ClassesRoot}\{handle}";
        if (!enabled)
        {
            // The extension is cleared only while it still points at this ProgId, which leaves
            // another program's association untouched.
            if (PointsTo(extensionPath, progId))
                using (var key = Registry.CurrentUser.OpenSubKey(extensionPath, true))
                    key?.SetValue(null, string.Empty);
            // Passing false means a missing ProgId key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree($@"{ClassesRoot}\{progId}", false);
            NotifyShell();
            return;
        }

        // The path is quoted so that paths containing spaces stay one argument.
        var command = "\"" + exePath.Trim() + "\"";
        using (var key = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{progId}"))
            key.SetValue(null, description);
        using (var key = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{progId}\DefaultIcon"))
            key.SetValue(null, command + ",0");
        using (var key = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{progId}\shell\open\command"))
            key.SetValue(null, command + " \"%1\"");
        using (var key = Registry.CurrentUser.CreateSubKey(extensionPath))
        {
            key.SetValue(null, progId);
            if (protocol)
            {
                // Пустой URL Protocol — признак программы для протокола; без него браузер
                // схему не узнаёт и молча отбрасывает.
                key.SetValue("URL Protocol", string.Empty);
                key.SetValue("FriendlyTypeName", description);
            }
            else key.SetValue("Content Type", "application/x-bittorrent");
        }
        NotifyShell();
    }

    private static void NotifyShell()
    {
        // Failures of the notification are ignored, because the registry has already been written.
        try { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, 0, 0); }
        catch { }
    }
}
