/*
 * Runs in the helper process. It finds the wait flag followed by a parent process id and token and
 * sets the parent's named event, which lets StartProcessAndWaitAsync return true. It then waits up
 * to 30 seconds for the parent to exit.
 */
using System.Threading;
using App.Resources;

namespace App.Updates
{
    public static class ParentWaitHandler
    {
        /// <summary>
        /// The flag needs at least two arguments after it: the process id at +1 and the token at
        /// +2.
        /// </summary>
        public static bool HasWaitArguments(string[] args) =>
            Array.IndexOf(args, StringTable.GetString202()) >= 0
            && Array.IndexOf(args, StringTable.GetString202()) + 2 < args.Length;

        public static void WaitForParentExit(string[] args)
        {
            if (!HasWaitArguments(args) || !OperatingSystem.IsWindows()) return;
            int i = Array.IndexOf(args, StringTable.GetString202());
            // The event is set before waiting so the parent, which polls for it, can go on to
            // exit; in the other order both would stall until their timeouts.
            try
            {
                using var ready = EventWaitHandle.OpenExisting(StringTable.GetString203() + args[i + 2]);
                ready.Set();
            }
            catch (Exception ex) { FileLogger.LogInfo(StringTable.GetString204() + ex.Message); }

            try
            {
                if (int.TryParse(args[i + 1], out int pid))
                {
                    using var p = System.Diagnostics.Process.GetProcessById(pid);
                    p.WaitForExit(30000);
                }
            }
            catch (ArgumentException) { /* already exited */ }
            catch (Exception ex) { FileLogger.LogInfo(StringTable.GetString205() + ex.Message); }
        }
    }
}
