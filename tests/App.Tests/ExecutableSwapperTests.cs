/*
 * Tests ExecutableSwapper's file steps for an update: replacing the program in place or in a
 * fallback folder, restoring it, naming temporary copies, cleaning up leftovers, skip markers and
 * the auto-update gate. The constructor points the GetString187 environment variable at
 * dir/root/fallback. The skip marker test then writes a marker by hand under dir/root, and
 * IsSkipMarkerValid reads it back. Dispose clears the variable and deletes dir.
 */
using App.Resources;
using App.Updates;

namespace App.Tests;

public class ExecutableSwapperTests : IDisposable
{
    readonly string dir = Loopback.TempDir();
    readonly string exe;
    /// <summary>
    /// The tests check that this footer is appended to the new program in place and read back whole
    /// by FooterReader.
    /// </summary>
    static readonly Footer Settings = new("http://127.0.0.1:5000", "org-key", "Brand", new DeviceCredential("d1", "s", "Org", "Desk"));

    public ExecutableSwapperTests()
    {
        exe = Path.Combine(dir, "app.exe");
        Environment.SetEnvironmentVariable(StringTable.GetString187(), Path.Combine(dir, "root", "fallback"));
    }

    string Staged(string content)
    {
        // Each staged file gets its own fresh temp folder, so it never collides with app.exe in
        // dir.
        string staged = Path.Combine(Loopback.TempDir(), "new.exe");
        File.WriteAllText(staged, content);
        return staged;
    }

    [Fact]
    public void ReplaceInPlaceCarriesTheFooterAndRestoreBringsTheOldFileBack()
    {
        File.WriteAllText(exe, "old");
        var backup = ExecutableSwapper.ReplaceExecutable("wrap", exe, Staged("new"), Settings);
        Assert.True(backup.InPlace);
        // The check uses StartsWith because the footer follows the new content.
        Assert.StartsWith("new", File.ReadAllText(exe));
        Assert.Equal(Settings, FooterReader.Read(exe));
        Assert.Equal("old", File.ReadAllText(backup.BackupPath!));

        ExecutableSwapper.RestoreExecutable(backup);
        Assert.Equal("old", File.ReadAllText(exe));
        Assert.False(File.Exists(backup.BackupPath));
        // The restored program has no footer.
        Assert.Null(FooterReader.Read(exe));
    }

    [Fact]
    public void WhenTheOldFileCannotBeMovedTheNewOneGoesToTheFallbackFolder()
    {
        string fallback = Path.Combine(dir, "fb");
        // app.exe is never created here, so the old file cannot be moved. The new copy goes to
        // fallback/wrap/app.exe, named from the first argument and the program's file name, and
        // RestoreExecutable deletes it.
        var backup = ExecutableSwapper.ReplaceExecutable("wrap", exe, Staged("new"), null, fallback);
        Assert.False(backup.InPlace);
        Assert.Equal(Path.Combine(fallback, "wrap", "app.exe"), backup.ExePath);
        Assert.Equal("new", File.ReadAllText(backup.ExePath));
        ExecutableSwapper.RestoreExecutable(backup);
        Assert.False(File.Exists(backup.ExePath));
    }

    [Fact]
    public void TempPathIsBesideTheProgramOrUnderTheFallback()
    {
        string beside = ExecutableSwapper.CreateTempFilePath(exe, new Version(2, 1), "wrap");
        // When the program's folder exists, the temp path is the program path plus a suffix and
        // "2.1", and no file is created. When the folder is missing, the path is placed under
        // fallback/wrap.
        Assert.Equal(exe + StringTable.GetString189() + "2.1", beside);
        Assert.False(File.Exists(beside));
        string missing = Path.Combine(dir, "gone", "app.exe");
        Assert.Equal(Path.Combine(dir, "fb", "wrap", "app.exe" + StringTable.GetString189() + "2.1"),
            ExecutableSwapper.CreateTempFilePath(missing, new Version(2, 1), "wrap", Path.Combine(dir, "fb")));
    }

    [Fact]
    public void CleanupRemovesOnlyParkedAndTemporaryCopies()
    {
        // The parked copy (GetString191 plus a version) and the temp copy (GetString189 plus a
        // version) of this program are removed. The program itself, unrelated files and a
        // temp-suffixed file for another program are kept.
        string[] removed = [exe + StringTable.GetString191() + "1.0", exe + StringTable.GetString189() + "2.0"];
        string[] kept = [exe, exe + ".config", Path.Combine(dir, "other.exe" + StringTable.GetString189())];
        foreach (string f in removed.Concat(kept)) File.WriteAllText(f, "");
        ExecutableSwapper.CleanupOldFiles(exe);
        Assert.All(removed, f => Assert.False(File.Exists(f)));
        Assert.All(kept, f => Assert.True(File.Exists(f)));
    }

    [Fact]
    public void ASkipMarkerHoldsOnlyForItsVersionAndTheRunningBuild()
    {
        var running = new Version(1, 0, 0);
        // A marker holds only after it is written, and only for the same version and the same
        // running build.
        Assert.False(ExecutableSwapper.IsSkipMarkerValid("2.0.0", running));
        ExecutableSwapper.WriteSkipMarker("2.0.0", running);
        Assert.True(ExecutableSwapper.IsSkipMarkerValid("2.0.0", running));
        Assert.False(ExecutableSwapper.IsSkipMarkerValid("2.0.0", new Version(1, 0, 1)));
        Assert.False(ExecutableSwapper.IsSkipMarkerValid("3.0.0", running));
        string marker = Path.Combine(dir, "root", StringTable.GetString198() + "2.0.0" + StringTable.GetString199());
        // The marker stores "running version|round-trip time". A marker whose time is a minute in
        // the past no longer holds.
        File.WriteAllText(marker, running + "|" + DateTime.UtcNow.AddMinutes(-1).ToString("o"));
        Assert.False(ExecutableSwapper.IsSkipMarkerValid("2.0.0", running));
    }

    [Fact]
    public void PreviewBuildsAndBuildsWithoutAKeyNeverAutoUpdate()
    {
        // Version 0.9 counts as a preview build. The test build carries no signing key, so even
        // 1.0 cannot auto-update.
        Assert.True(ExecutableSwapper.IsPreviewVersion(new Version(0, 9)));
        Assert.False(SigningKey.Available);
        Assert.False(ExecutableSwapper.CanAutoUpdate(new Version(1, 0)));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StringTable.GetString187(), null);
        Directory.Delete(dir, true);
    }
}
