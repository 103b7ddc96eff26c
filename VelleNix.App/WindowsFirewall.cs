/*
 * Adds an inbound allow rule for a program by running netsh through the shell with an elevation
 * request, then turns the exit code or a declined prompt into a message for the user.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace VelleNix.App;

public static class WindowsFirewall
{
    public const string RuleName = "VelleNix";

    public static string Arguments(string exe) =>
        $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{exe?.Replace("\"", string.Empty)}\" enable=yes profile=any";

    public static string EnsureRule(string exe)
    {
        // Elevation via the runas verb works only with UseShellExecute set to true, which is why
        // the shell is used here.
        var psi = new ProcessStartInfo("netsh", Arguments(exe))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException("netsh не запустился.");
            // This blocks the calling thread until netsh exits, so the caller waits for the
            // result.
            process.WaitForExit();
            return process.ExitCode == 0
                ? "Правило добавлено: входящие соединения разрешены."
                : $"netsh вернул код {process.ExitCode}. Правило не добавлено.";
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Only this native error code is turned into the cancellation message; any other
            // failure to start propagates to the caller.
            return "Отменено: для правила нужны права администратора.";
        }
    }
}
