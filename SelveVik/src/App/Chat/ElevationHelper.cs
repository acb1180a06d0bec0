/*
 * Starts this program again, as administrator or as the signed-in user, and ends this copy
 * through its main window, so the session ends as on any close. A refused elevation leaves this
 * copy running.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace App.Chat;

internal static class ElevationHelper
{
    public static void Relaunch(bool elevated)
    {
        if (Environment.ProcessPath is not { } path) return;
        // Explorer starts the program at the user's own level, even from an elevated copy.
        var start = elevated ? new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" } : new ProcessStartInfo("explorer.exe") { ArgumentList = { path } };
        try { Process.Start(start); }
        catch (Win32Exception) { return; }
        System.Windows.Application.Current.MainWindow?.Close();
    }
}
