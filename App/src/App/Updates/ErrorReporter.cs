/*
 * Every error is logged locally, and when a base URL is configured it is also sent as a JSON
 * report over HTTP. Report throttles by error class and by total count, then posts on a background
 * task. A failed post is written as a file into the log file's folder. ReportException skips
 * posting and writes straight to that folder, and SendStoredReports later replays those files.
 * Configure replaces the shared static fields that BuildReport and PostReportAsync read.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Admin;
using App.Resources;

namespace App.Updates
{
    public static class ErrorReporter
    {
        /// <summary>
        /// All posts share one client; the 10 second timeout turns a hung receiver into an
        /// exception, which PostReportAsync spools to disk when storeOnFailure is set.
        /// </summary>
        static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
        static readonly object throttleLock = new();
        /// <summary>
        /// Time of the last admitted report per error class, touched only under throttleLock;
        /// reportCount counts admitted reports for the life of the process.
        /// </summary>
        static readonly Dictionary<string, DateTime> lastReported = [];
        static int reportCount;

        /// <summary>
        /// These fields are not locked, so the values BuildReport and PostReportAsync read are
        /// whatever Configure last set.
        /// </summary>
        static string serviceName = StringTable.GetString41(),
            serviceVersion = StringTable.GetString41(),
            reportData = StringTable.GetString41(),
            baseUrl = StringTable.GetString41(),
            apiKey = StringTable.GetString41();
        /// <summary>
        /// The URL is normalized once here because PostReportAsync appends the request path to
        /// baseUrl by plain concatenation.
        /// </summary>
        public static void Configure(string name, string version, string data, string url, string key)
        {
            serviceName = name;
            serviceVersion = version;
            reportData =  data;
            apiKey  = key;
            baseUrl  = UrlNormalizer.NormalizeUrl(url);
        }

        /// <summary>
        /// Example: class X admitted at 10:00:00 is dropped again at 10:00:30 and sent at 10:01:05;
        /// after 20 admitted reports, every later call stops after the log line.
        /// </summary>
        public static void Report(string errorClass, string message, Exception? exception = null)
        {
            try
            {
                FileLogger.LogError(StringTable.GetString171() + errorClass + StringTable.GetString172() + message, exception);
                if (baseUrl.Length == 0) return;

                // Per-signature throttle, so a hot error loop can't flood the receiver.
                lock (throttleLock)
                {
                    if (reportCount >= 20) return; // hard cap on reports per process
                    // The stored time changes only when a report is admitted, so an error
                    // repeating every second still sends one report per minute.
                    if (lastReported.TryGetValue(errorClass, out DateTime seen) && DateTime.UtcNow - seen < TimeSpan.FromMinutes(1)) return;
                    lastReported[errorClass] = DateTime.UtcNow;
                    reportCount++;
                }

                ErrorReport report = BuildReport(errorClass, message, exception);
                // The post runs on the thread pool with storeOnFailure true, so a network failure
                // leaves a spooled copy instead of an exception for the caller.
                _ = System.Threading.Tasks.Task.Run(() => PostReportAsync(report, true)); // never block the caller
            }
            catch { /* best-effort: never throw out of the reporter */ }
        }

        /// <summary>
        /// Bypasses the throttle and the network entirely; the report leaves the machine only when
        /// SendStoredReports runs.
        /// </summary>
        public static void ReportException(string message, Exception? exception)
        {
            try
            {
                FileLogger.LogError(StringTable.GetString173() + message, exception);
                if (baseUrl.Length == 0) return;
                StoreReport(BuildReport(StringTable.GetString174(), message, exception));
            }
            catch { }
        }

        /// <summary>
        /// The exception's text is appended to the message after a separator, and the last 150 log
        /// lines travel with every report.
        /// </summary>
        static ErrorReport BuildReport(string errorClass, string message, Exception? exception) => new(
            serviceName, serviceVersion, errorClass,
            exception is null ? message : message+StringTable.GetString42()+exception,
            Environment.MachineName, Environment.UserName,
            reportData,
            FileLogger.ReadRecentLines(150)
        );
        /// <summary>
        /// At most five files per call. Passing false to PostReportAsync avoids spooling a second
        /// copy of a file that is still on disk. A file that deserializes to null is left in place,
        /// one that is not valid JSON is deleted, and any other exception stops the whole pass.
        /// </summary>
        public static async Task SendStoredReports()
        {
            try
            {
                if (GetSpoolDirectory() is not { } spoolDir || baseUrl.Length == 0) return;
                List<string> files = [.. Directory.EnumerateFiles(spoolDir, StringTable.GetString175()).Take(5)];
                foreach (string file in files)
                {
                    ErrorReport? report;
                    try { report = JsonSerializer.Deserialize<ErrorReport>(await File.ReadAllTextAsync(file), JsonHelper.JsonOptions); }
                    catch (JsonException) { File.Delete(file); continue; } // a half-written file can never be sent
                    if (report is not null && await PostReportAsync(report, false)) File.Delete(file);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only on a success status. A non-success response returns false without
        /// spooling; only thrown errors such as timeouts spool.
        /// </summary>
        static async Task<bool> PostReportAsync(ErrorReport report, bool storeOnFailure)
        {
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Post, baseUrl + StringTable.GetCachedString1892() ) { Content = JsonContent.Create(report, null, JsonHelper.JsonOptions) };
                request.Headers.Add(StringTable.GetCachedString1893(), apiKey);
                using HttpResponseMessage response = await httpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch { if (storeOnFailure) StoreReport(report); return false; }
        }

        static void StoreReport(ErrorReport report)
        {
            try
            {
                string? spoolDir = GetSpoolDirectory();
                if (spoolDir is null) return; // no log folder, nowhere to spool

                // The spool holds at most five files; further reports are dropped rather than grow
                // the folder.
                if (Directory.EnumerateFiles(spoolDir, StringTable.GetString175()).Count() >= 5) return;
                // A fresh GUID in the name keeps concurrent failures from overwriting each other's
                // files.
                string path = Path.Combine(spoolDir, StringTable.GetString176() + Guid.NewGuid().ToString(StringTable.GetString177()) + StringTable.GetString178());
                File.WriteAllText(path, JsonSerializer.Serialize(report, JsonHelper.JsonOptions));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the logger has no file path, which disables both storing and
        /// replaying.
        /// </summary>
        static string? GetSpoolDirectory() {
            if (FileLogger.FilePath is not { } logPath) return null;
            return Path.GetDirectoryName(logPath);
        }
    }
}

namespace App.Updates
{
    /// <summary>What one error report carries to the receiver, and what a spool file holds.</summary>
    public sealed record ErrorReport(string Service, string Version, string ErrorClass, string Message,
        string Machine, string User, string Data, string[] Log);
}
