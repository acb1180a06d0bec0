/*
 * Swaps a staged build in for the running executable. It first tries to rename the old file aside
 * in its own folder. If that folder cannot be written, it places the new file under a fallback
 * folder. The returned ExecutableBackup lets RestoreExecutable undo either form, and
 * CleanupOldFiles later removes parked and temporary files named after the executable.
 * StartProcessAndWaitAsync launches a helper and waits for it to set a named event. Skip markers
 * record, per offered version and running build, a 12-hour decision not to update.
 */
using System.Diagnostics;
using System.Reflection;
using App.Events;
using App.Resources;

namespace App.Updates
{
    /// <summary>
    /// BackupPath is set only when the old executable was renamed in place; in the fallback form
    /// ExePath points into the fallback folder while OriginalPath stays the running executable's
    /// path.
    /// </summary>
    public sealed record ExecutableBackup(string ExePath, string? BackupPath, string OriginalPath)
    {
        public bool InPlace => BackupPath is not null; // renamed in place vs. staged copy
    }

    public static class ExecutableSwapper
    {
        public static Version GetAssemblyVersion() =>
            Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

        /// <summary>
        /// GetAssemblyVersion yields 0.0 when the entry assembly has no version, so such builds
        /// count as preview and never auto-update.
        /// </summary>
        public static bool IsPreviewVersion(Version version) => version.Major == 0;

        public static bool CanAutoUpdate(Version version) =>
            !IsPreviewVersion(version) && SigningKey.Available && Environment.GetEnvironmentVariable(StringTable.GetString185()) != StringTable.GetString186();

        /// <summary>
        /// A non-empty environment variable overrides the default folder under local application
        /// data.
        /// </summary>
        public static string FallbackRoot =>
            Environment.GetEnvironmentVariable(StringTable.GetString187())
                is { Length: > 0 } custom
                    ? custom
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString35(),  StringTable.GetString188());

        /// <summary>
        /// Probes whether the executable's folder is writable by creating the target file and
        /// deleting it on close. On an I/O or permission error it returns the same name under
        /// fallback root plus wrapperFolder, creating that folder. Either returned path is free on
        /// return; a null version leaves the name ending at the suffix.
        /// </summary>
        public static string CreateTempFilePath(
            string currentExe,
            Version version,
            string wrapperFolder,
            string? fallbackRoot = null)
        {
            var name = Path.GetFileName(currentExe) + StringTable.GetString189() + version?.ToString();
            string aside = Path.Combine( Path.GetDirectoryName(Path.GetFullPath(currentExe))!, name);


            try
            {
                using var _ = new FileStream(aside, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                return aside;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var backup = Path.Combine(fallbackRoot ?? FallbackRoot, wrapperFolder);
                Directory.CreateDirectory(backup);
                return Path.Combine(backup, name);
            }
        }

        public static ExecutableBackup ReplaceExecutable(
            string wrapperFolder,
            string currentExe,
            string stagedPath,
            Footer? footer,
            string? fallbackRoot = null)
        {
            currentExe = Path.GetFullPath(currentExe);
            // The footer is written before the try block, so a failure to open or write the staged
            // file propagates rather than triggering the fallback.
            if (footer != null)
                using (var staging = new FileStream(stagedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    FooterWriter.Append(staging, footer);

            string exeDir = Path.GetDirectoryName(currentExe)!;
            string stagedFull = Path.GetFullPath(stagedPath);
            try
            {
                // Stage the new exe beside the old one first.
                if (!Path.GetDirectoryName(stagedFull)!.Equals(exeDir, StringComparison.OrdinalIgnoreCase))
                {
                    string sibling = Path.Combine(exeDir, Path.GetFileName(currentExe) + StringTable.GetString190());
                    File.Move(stagedFull, sibling, overwrite: true);
                    stagedFull = sibling;
                }

                // The last six digits of the tick count make repeated updates from the same
                // version unlikely to collide, e.g. ticks ending in 4123456 give 123456.
                string backup = $"{currentExe}{StringTable.GetString191()}{GetAssemblyVersion()}{StringTable.GetString192()}{DateTime.UtcNow.Ticks % 1_000_000}";
                File.Move(currentExe, backup);
                // If the new file cannot take the old path, the original is moved back before
                // rethrowing; I/O and permission errors then fall through to the fallback path,
                // other exceptions escape.
                try { File.Move(stagedFull, currentExe); }
                catch
                {
                    try { File.Move(backup, currentExe); } catch { } // put it back
                    throw;
                }
                return new(currentExe, backup, currentExe);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                FileLogger.LogInfo($"{StringTable.GetString193()}{currentExe}{StringTable.GetString194()}{ex.Message}{StringTable.GetString195()}");
                
            }

            // Reached only after an I/O or permission failure; stagedFull may already point at the
            // sibling copy beside the executable.
            var fallback = Path.Combine(fallbackRoot ?? FallbackRoot, wrapperFolder);
            Directory.CreateDirectory(fallback);
            var dest = Path.Combine(fallback, Path.GetFileName(currentExe));
            if (File.Exists(dest))
            {
                // If deleting the old copy fails it is renamed aside with a tick suffix; if that
                // rename also fails the exception escapes.
                try { File.Delete(dest); }
                catch { File.Move(dest, $"{dest}{StringTable.GetString191()}{DateTime.UtcNow.Ticks % 1_000_000}"); } // locked -> park aside
            }
            File.Move(stagedFull, dest);
            return new(dest, null, currentExe);      // nothing in place to park or roll back
        }

        /// <summary>
        /// Makes up to ten attempts 300 ms apart, about three seconds in total. The attempt is
        /// retried whole: after a delete succeeds and the move fails, the next pass skips the
        /// delete and retries the move. Exceptions other than I/O and permission errors escape
        /// immediately.
        /// </summary>
        public static void RestoreExecutable(ExecutableBackup backup)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    if (backup.InPlace && backup.BackupPath != null)
                    {
                        if (File.Exists(backup.ExePath))
                            File.Delete(backup.ExePath);
                        File.Move(backup.BackupPath, backup.OriginalPath);
                    }
                    else if (File.Exists(backup.ExePath))
                        File.Delete(backup.ExePath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(300);
                    continue;
                }
                return;
            }

            FileLogger.LogError(StringTable.GetString196(), null);
        }



        /// <summary>
        /// Only files whose name is the executable's name followed by the backup suffix used by
        /// ReplaceExecutable or the temp suffix used by CreateTempFilePath are deleted. A locked
        /// file is skipped and left for a later run.
        /// </summary>
        public static void CleanupOldFiles(string? appFilePath = null)
        {
            try
            {
                appFilePath ??= Environment.ProcessPath;
                if (appFilePath is null) return;

                string dir = Path.GetDirectoryName(appFilePath)!;
                string baseName = Path.GetFileName(appFilePath);
                foreach (string file in Directory.EnumerateFiles(dir, baseName + StringTable.GetString197()))
                {
                    string suffix = Path.GetFileName(file)[baseName.Length..];
                    if (!suffix.StartsWith(StringTable.GetString191(), StringComparison.Ordinal) &&
                        !suffix.StartsWith(StringTable.GetString189(), StringComparison.Ordinal))
                        continue;
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }


        /// <summary>
        /// The helper receives the caller's arguments, then the wait flag, this process id and the
        /// token, the order ParentWaitHandler reads. The event is created before the helper starts
        /// so it can open it, and manual reset keeps the signal set until it is checked.
        /// </summary>
        public static async Task<bool> StartProcessAndWaitAsync(string helper, IEnumerable<string> args, TimeSpan timeout)
        {
            if (!OperatingSystem.IsWindows()) return false;
            string token = StringTable.GetCachedString1894() + Guid.NewGuid().ToString(StringTable.GetString177());
            using EventWaitHandle ready = new(false, EventResetMode.ManualReset, StringTable.GetString203() + token);

            ProcessStartInfo psi = new(helper)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(helper) ?? StringTable.GetString41(),
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(StringTable.GetString202());
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            psi.ArgumentList.Add(token);

            Process? helperProcess;
            try { helperProcess = Process.Start(psi); }
            catch (Exception ex)
            {
                FileLogger.LogInfo(StringTable.GetCachedString1895() + ex.Message);
                return false;
            }

            if (helperProcess is null) return false;
            // Disposing releases only the process handle; a helper that signalled keeps running.
            using var keepAlive = helperProcess;
            // Polls every 100 ms: true once the event is set, false if the helper exits first, and
            // on timeout the helper tree is killed with up to 5 seconds to exit.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                if (ready.WaitOne(0)) return true; // helper signalled back
                if (helperProcess.HasExited)
                {
                    FileLogger.LogInfo(StringTable.GetCachedString1896() + helperProcess.ExitCode + StringTable.GetCachedString1897());
                    return false;
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
            FileLogger.LogInfo(StringTable.GetCachedString1898());
            try { helperProcess.Kill(entireProcessTree: true); helperProcess.WaitForExit(5000); } catch { }
            return false;
        }

        /// <summary>
        /// Serializes marker reads and writes within this process only.
        /// </summary>
        private static readonly object markerLock = new();

        /// <summary>
        /// Markers live in the parent folder of FallbackRoot, one file per offered version.
        /// </summary>
        static string GetSkipMarkerPath(string ver) =>
            Path.Combine(Path.GetDirectoryName(FallbackRoot)!, StringTable.GetString198() + ver + StringTable.GetString199());

        public static void WriteSkipMarker(string version, Version running)
        {
            try
            {
                lock (markerLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(GetSkipMarkerPath(version))!);
                    // Stores the running version and an expiry 12 hours ahead, the two fields
                    // IsSkipMarkerValid splits and parses.
                    File.WriteAllText(GetSkipMarkerPath(version), $"{running}{StringTable.GetString200()}{DateTime.UtcNow.AddHours(12).ToString(StringTable.GetString201())}");
                }
            }
            catch { }
        }

        public static bool IsSkipMarkerValid(string version, Version running)
        {
            try
            {
                
                lock (markerLock)
                {
                    if (!File.Exists(GetSkipMarkerPath(version))) return false;
                    var parts = File.ReadAllText(GetSkipMarkerPath(version)).Split('|');
                    // Valid only with exactly two parts, a first part equal to the running version
                    // and an expiry still in the future. A marker written by an older build is
                    // therefore ignored after that build is replaced. Any read or parse error
                    // counts as invalid.
                    return parts.Length == 2
                        && Version.TryParse(parts[0], out var skipped)
                        && skipped == running
                        && DateTime.TryParse(parts[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiry)
                        && expiry > DateTime.UtcNow;
                }
            }
            catch { return false; }
        }
    }
}
