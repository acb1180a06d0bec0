/*
 * The program's log file. The start sets FilePath; until then, and whenever the file cannot be
 * written, a line is dropped rather than thrown. ErrorReporter sends the newest lines with each
 * report and spools failed reports in the file's folder.
 */
namespace App.Updates;

public static class FileLogger
{
    static readonly object fileLock = new();

    public static string? FilePath { get; set; }

    public static void LogInfo(string message) => Write("INFO", message);

    public static void LogError(string message, Exception? exception) =>
        Write("ERROR", exception is null ? message : message + Environment.NewLine + exception);

    /// <summary>The last <paramref name="count"/> lines of the file; none without a file.</summary>
    public static string[] ReadRecentLines(int count)
    {
        try
        {
            lock (fileLock)
                return FilePath is { } path && File.Exists(path) ? [.. File.ReadLines(path).TakeLast(count)] : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    static void Write(string level, string message)
    {
        if (FilePath is not { } path) return;
        try
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
