/*
 * Reads, writes and removes a named string value under the current user's Run key in the registry.
 * A value is present when autostart is on and absent when it is off.
 */
using Microsoft.Win32;

namespace VelleNix.App;

public static class WindowsAutostart
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public const string AppValueName = "VelleNix";

    /// <summary>
    /// Any string value under the name counts as enabled, whatever command it holds; a missing key
    /// or a non-string value counts as disabled.
    /// </summary>
    public static bool IsEnabled(string valueName = AppValueName) =>
        Command(valueName) is not null;

    public static string? Command(string valueName = AppValueName)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Returns the raw stored text, including the quotes that Set adds.
        return key?.GetValue(valueName) as string;
    }

    public static void Set(bool enabled, string command, string valueName = AppValueName)
    {
        // An empty command is checked only when enabling, because disabling needs no command.
        if (enabled && string.IsNullOrWhiteSpace(command))
        {
            throw new ArgumentException("Не известен путь к программе — автозапуск включить нельзя.");
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException(
                $@"Не открыт раздел реестра «{RunKeyPath}».");

        if (enabled)
        {
            // The trimmed command is wrapped in quotes so that a path with spaces is read as a
            // single program; it is therefore expected to be a bare path without arguments.
            key.SetValue(valueName, '"' + command.Trim() + '"', RegistryValueKind.String);
        }
        else
        {
            // Removing a value that is not there is not an error, so disabling twice is harmless.
            key.DeleteValue(valueName, throwOnMissingValue: false);
        }
    }
}
