using System.Runtime.InteropServices;

namespace VelleNix.App;

/// <summary>
/// Держит систему от сна, пока идёт загрузка.
/// </summary>
public static class SleepGuard
{
    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    // Флаги держатся на потоке вызова, поэтому снимать их придётся обязательно тем же потоком.
    public static bool IsHolding { get; private set; }

    public static bool ShouldHold(bool enabled, int activeDownloads) => enabled && activeDownloads > 0;

    public static void Update(bool hold)
    {
        // Repeated calls with the same value make no system call.
        if (hold == IsHolding) return;
        IsHolding = hold;
        // ES_CONTINUOUS alone clears the earlier request, so releasing sends only that flag.
        SetThreadExecutionState(ES_CONTINUOUS | (hold ? ES_SYSTEM_REQUIRED : 0));
    }
}
