/*
 * Reads and writes text on the WPF clipboard, sending each call through one retry loop that runs
 * it on the UI dispatcher.
 */
#nullable enable
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.Formatting;

namespace App.Chat;

internal static class ClipboardHelper
{
    public static Task SetClipboardTextAsync(string text) => RunWithRetryAsync(() => System.Windows.Clipboard.SetText(text ?? StringTable.TextEntry35()));

    public static async Task<string?> GetClipboardTextAsync()
    {
        string? result = null;
        await RunWithRetryAsync(delegate
        {
            // Stays null when the clipboard holds no text, or when no WPF application is running.
            if (System.Windows.Clipboard.ContainsText()) result = System.Windows.Clipboard.GetText();
        });
        return result;
    }

    /// <summary>
    /// Runs the clipboard action on the WPF UI thread, retrying up to six times
    /// with a growing delay while the clipboard is held by another process.
    /// </summary>
    private static async Task RunWithRetryAsync(Action action)
    {
        var ui = System.Windows.Application.Current?.Dispatcher;
        if (ui is not null)
        {
            // Only COMException is retried, with waits of 40, 80 and so on up to 240 ms. After six
            // failures the method returns without error, and any other exception reaches the
            // caller.
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    await ui.InvokeAsync(action);
                    return;
                }
                catch (COMException)
                {
                    await Task.Delay(40 * (attempt + 1));
                }
            }
            return;
        }
    }
}
