/*
 * Tests UpdateDownloader against a Loopback server that answers with either a signed manifest or
 * the installer bytes. Both are read from mutable fields at request time, so a test can change
 * them between calls. One P-256 key signs the manifest, and its base64 SubjectPublicKeyInfo is the
 * key the client verifies with. The requests counter shows whether a call reached the server at
 * all. Each test gets its own instance, server and temp directory, all released in Dispose.
 */
using System.Security.Cryptography;
using System.Web;
using Admin;
using App.Resources;
using App.Updates;

namespace App.Tests;

public class UpdateTests : IDisposable
{
    /// <summary>
    /// The key is static, so every test in the class verifies against the same signer.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string PublicKey = Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo());
    readonly HttpClient http = UpdateDownloader.CreateHttpClient();
    readonly Loopback server;
    readonly string dir = Loopback.TempDir();
    byte[] file = [1, 2, 3, 4, 5];
    UpdateManifest? manifest;
    int requests;

    public UpdateTests()
    {
        // The signature covers the hash and length of the initial five bytes; later changes to
        // file do not update it.
        manifest = UpdateManifest.Sign(Key, "SelveVik", "2.0.0", Hash(file), file.Length);
        server = new Loopback(async context =>
        {
            // Interlocked is needed because each request runs on its own thread-pool task.
            Interlocked.Increment(ref requests);
            var query = HttpUtility.ParseQueryString(context.Request.Url!.Query);
            // Any other path or product gets 404. A query ending with the second string-table
            // value gets the installer bytes, and anything else gets the manifest as JSON.
            if (context.Request.Url.AbsolutePath != StringTable.GetCachedString1899() || query["product"] != "SelveVik")
                context.Response.StatusCode = 404;
            else if (context.Request.Url.Query.EndsWith(StringTable.GetCachedString1908()))
                await context.Response.OutputStream.WriteAsync(file);
            else
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(JsonHelper.ToJsonOf(manifest)));
        });
    }

    /// <summary>
    /// The SHA-256 digest as uppercase hex, the form passed to Sign.
    /// </summary>
    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    Task<UpdatePackage?> Fetch(string version, string key, string product = "SelveVik", Action<string>? problem = null) =>
        UpdateDownloader.FetchManifestAsync(server.Url, product, new Version(version), key, http, problem);

    [Fact]
    public async Task ANewerSignedInstallerIsFoundAndDownloadedWithItsHashChecked()
    {
        var package = await Fetch("1.5.0", PublicKey);
        Assert.Equal(new Version(2, 0, 0), package!.Version);
        string target = Path.Combine(dir, "sub", "setup.exe");
        // The sub directory does not exist yet, and the download still succeeds.
        await UpdateDownloader.DownloadPackageAsync(package, target, null, http);
        Assert.Equal(file, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task NothingToApplyForSameVersionMissingProductOrNoKey()
    {
        // An equal version and an unknown product (404) both give null; an empty key gives null
        // without sending any request, since the counter is unchanged.
        Assert.Null(await Fetch("2.0.0", PublicKey));
        Assert.Null(await Fetch("1.0.0", PublicKey, "Other"));
        int before = requests;
        Assert.Null(await Fetch("1.0.0", ""));
        Assert.Equal(before, requests);
    }

    [Fact]
    public async Task AManifestSignedWithAnotherKeyOrAlteredIsRejected()
    {
        var problems = new List<string>();
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Null(await Fetch("1.0.0", Convert.ToBase64String(other.ExportSubjectPublicKeyInfo()), problem: problems.Add));
        // A record copy made with with keeps the old signature, so Size 6 and then Size 0 no
        // longer match what was signed; with the other key's rejection, that makes three reported
        // problems.
        manifest = manifest! with { Size = 6 };
        Assert.Null(await Fetch("1.0.0", PublicKey, problem: problems.Add));
        manifest = manifest with { Size = 0 };
        Assert.Null(await Fetch("1.0.0", PublicKey, problem: problems.Add));
        Assert.Equal(3, problems.Count);
        // An unparseable key makes Verify return false instead of throwing.
        Assert.False(manifest.Verify("not a key"));
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchItsManifestIsRemoved()
    {
        // The package is fetched while the file is still the signed five bytes.
        var package = (await Fetch("1.0.0", PublicKey))!;
        string target = Path.Combine(dir, "setup.exe");
        // A changed byte, an extra byte and a missing byte each throw InvalidDataException and
        // leave no file at the target.
        file = [1, 2, 3, 4, 6];
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadPackageAsync(package, target, null, http));
        Assert.False(File.Exists(target));
        file = [1, 2, 3, 4, 5, 6];
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadPackageAsync(package, target, null, http));
        Assert.False(File.Exists(target));
        file = [1, 2, 3, 4];
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateDownloader.DownloadPackageAsync(package, target, null, http));
        Assert.False(File.Exists(target));
    }

    public void Dispose()
    {
        server.Dispose();
        Directory.Delete(dir, true);
    }
}
