/*
 * The update routine, used by the engine at start and by the background checker: fetch the signed
 * manifest, skip a version marked as failed before, download to a temp path beside the program,
 * swap the program file (keeping the settings footer it carries) and start the new one. If the
 * new program does not take over, the old file is restored and the version is skipped for a
 * while. Problems go to ErrorReporter.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Updates;
using SelveVik;

namespace App.Chat;

internal sealed partial class UpdateChecker
{
    private Task<bool> TryUpdateAsync(Version current, CancellationToken token) =>
        UpdateAsync(_config.Server, current, null, token);

    /// <summary>True when the new program has started and this one is to end.</summary>
    internal static async Task<bool> UpdateAsync(string? server, Version current, Action<double>? progress, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(server) || !ExecutableSwapper.CanAutoUpdate(current) || Environment.ProcessPath is not { } exe)
            return false;
        try
        {
            using var http = UpdateDownloader.CreateHttpClient();
            var package = await UpdateDownloader.FetchManifestAsync(server, Product.Name, current, SigningKey.PublicKey, http,
                problem => ErrorReporter.Report("update-manifest", problem), token);
            if (package is null || ExecutableSwapper.IsSkipMarkerValid(package.Manifest.Version, current))
                return false;
            string staged = ExecutableSwapper.CreateTempFilePath(exe, package.Version, Product.Name);
            await UpdateDownloader.DownloadPackageAsync(package, staged, progress is null ? null : new Progress<double>(progress), http, token);
            var backup = ExecutableSwapper.ReplaceExecutable(Product.Name, exe, staged, FooterReader.Read(exe));
            if (await ExecutableSwapper.StartProcessAndWaitAsync(backup.ExePath, [], TimeSpan.FromSeconds(30)))
                return true;
            ExecutableSwapper.RestoreExecutable(backup);
            ExecutableSwapper.WriteSkipMarker(package.Manifest.Version, current);
            ErrorReporter.Report("update-start", "the updated program did not take over");
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            ErrorReporter.Report("update", ex.Message, ex);
        }
        return false;
    }
}
