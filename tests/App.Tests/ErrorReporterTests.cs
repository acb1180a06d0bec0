/*
 * Tests ErrorReporter against a loopback HTTP listener that deserialises each posted ErrorReport
 * and queues the request path, the key header and the report. Each test first calls Configure,
 * which sets the service, version, data, URL and key that reporting uses. The constructor points
 * FileLogger into a fresh temp folder, and the spooled reports listed by Spooled also appear in
 * that folder. Dispose stops the server, clears the log path and deletes the folder.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Admin;
using App.Resources;
using App.Updates;

namespace App.Tests;

public class ErrorReporterTests : IDisposable
{
    readonly string dir = Loopback.TempDir();
    readonly ConcurrentQueue<(string Path, string? Key, ErrorReport Report)> received = new();
    readonly Loopback server;

    public ErrorReporterTests()
    {
        FileLogger.FilePath = Path.Combine(dir, "log.txt");
        server = new Loopback(async context =>
        {
            var report = await JsonSerializer.DeserializeAsync<ErrorReport>(context.Request.InputStream, JsonHelper.JsonOptions);
            received.Enqueue((context.Request.Url!.AbsolutePath, context.Request.Headers[StringTable.GetCachedString1893()], report!));
        });
    }

    string[] Spooled() => Directory.GetFiles(dir, StringTable.GetString175());

    static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times at 50 ms each, about five seconds, then asserts. A timeout
        // therefore fails the test instead of hanging it.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    [Fact]
    public async Task AReportIsPostedWithItsKeyAndLogOncePerClassAMinute()
    {
        ErrorReporter.Configure("svc", "1.0", "data", server.Url, "secret");
        FileLogger.LogInfo("earlier line");
        ErrorReporter.Report("PostA", "first", new InvalidOperationException("boom"));
        // The second PostA in the same minute is throttled, so only PostA and PostB arrive. The
        // extra 200 ms wait checks that no third post turns up late.
        ErrorReporter.Report("PostA", "second");
        ErrorReporter.Report("PostB", "other");
        await Until(() => received.Count == 2);
        await Task.Delay(200);
        Assert.Equal(2, received.Count);
        var first = received.Single(r => r.Report.ErrorClass == "PostA");
        Assert.Equal((StringTable.GetCachedString1892(), "secret"), (first.Path, first.Key));
        Assert.Equal(("svc", "1.0", "data"), (first.Report.Service, first.Report.Version, first.Report.Data));
        Assert.Contains("boom", first.Report.Message);
        // The report carries recent log lines, including a line written before the report was
        // made.
        Assert.Contains(first.Report.Log, line => line.Contains("earlier line"));
    }

    [Fact]
    public async Task AFailedPostIsSpooledAndSentLater()
    {
        // Nothing listens on a free port, so the post fails and the report is spooled.
        ErrorReporter.Configure("svc", "1.0", "", "http://127.0.0.1:" + Loopback.FreePort(), "k");
        ErrorReporter.Report("SpoolA", "lost");
        await Until(() => Spooled().Length == 1);
        ErrorReporter.ReportException("crash", new Exception("inner"));
        // This is checked without waiting, so the exception report is already on disk when
        // ReportException returns.
        Assert.Equal(2, Spooled().Length);
        Assert.Empty(received);

        ErrorReporter.Configure("svc", "1.0", "", server.Url, "k");
        // Once pointed at the live server, SendStoredReports posts and removes every spooled file.
        // The first lines of the messages are sorted because the send order is not fixed.
        await ErrorReporter.SendStoredReports();
        Assert.Empty(Spooled());
        Assert.Equal(["crash", "lost"], received.Select(r => r.Report.Message.Split('\n')[0]).Order());
    }

    [Fact]
    public async Task WithoutAUrlNothingIsSentOrSpooledButTheLogIsWritten()
    {
        // A URL made only of whitespace counts as no URL.
        ErrorReporter.Configure("svc", "1.0", "", "  ", "k");
        ErrorReporter.Report("NoUrl", "only logged");
        ErrorReporter.ReportException("also logged", null);
        await ErrorReporter.SendStoredReports();
        await Task.Delay(200);
        Assert.Empty(Spooled());
        Assert.Empty(received);
        Assert.Contains(FileLogger.ReadRecentLines(5), line => line.Contains("only logged"));
        // The count passed to ReadRecentLines caps how many lines come back.
        Assert.Single(FileLogger.ReadRecentLines(1));
    }

    public void Dispose()
    {
        server.Dispose();
        FileLogger.FilePath = null;
        Directory.Delete(dir, true);
    }
}
