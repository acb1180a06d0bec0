/*
 * Turns off the Windows critical-error and fault dialogs and the error-reporting UI for the
 * current process. DisableErrorDialogs is the only entry point, and it returns at once on other
 * platforms.
 */
using System.Runtime.InteropServices;
namespace App.Updates;
/// <summary>Suppresses the Windows hard-error dialogs and the error-reporting UI for the
/// current process; a no-op off Windows.</summary>
public static class WindowsErrorMode
{
    private const uint SEM_FAILCRITICALERRORS = 0x0001;
    private const uint SEM_NOGPFAULTERRORBOX = 0x0002;
    private const uint WER_FAULT_REPORTING_NO_UI = 0x0020;
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern uint SetErrorMode(uint mode);
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern uint GetErrorMode();
    [DllImport("kernel32.dll", SetLastError = false)]
    static extern int WerSetFlags(uint flags);
    public static void DisableErrorDialogs()
    {
        if (!System.OperatingSystem.IsWindows())
            return;
        // The new flags are ORed into the mode read from GetErrorMode so existing flags are kept.
        // Both calls swallow exceptions so a failed native call cannot stop the caller.
        try { _ = SetErrorMode(GetErrorMode() | SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX); } catch { }
        try { _ = WerSetFlags(WER_FAULT_REPORTING_NO_UI); } catch { }
    }
}
