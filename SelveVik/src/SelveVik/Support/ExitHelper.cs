/*
 * The Exit button's part in ending the program: the windows that closing the main window alone
 * leaves behind. The chat window only hides when it is closed, so Close detaches it from the
 * engine and closes it for real, and closes any script prompt still open; the main window's own
 * Close then ends the engine and the application.
 */
using System.Linq;
using System.Windows;

namespace SelveVik.Support
{
    internal static class ExitHelper
    {
        /// <summary>Exit is offered where a WPF application runs whose windows it can close.</summary>
        public static bool Possible => Application.Current is not null;

        public static void Close()
        {
            foreach (Window window in Application.Current.Windows.Cast<Window>().ToList())
            {
                if (window is ChatWindow chat) chat.DetachAndClose();
                else if (window is not MainWindow) window.Close();
            }
        }
    }
}
