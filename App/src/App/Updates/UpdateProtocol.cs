/*
 * Checks an update server for a newer signed installer and fetches it with verification.
 * FetchManifestAsync reads the JSON manifest and rejects it unless its fields are plausible and
 * UpdateManifest.Verify accepts its ECDSA signature under the supplied public key. A newer version
 * is wrapped in an UpdatePackage. DownloadPackageAsync takes that package and streams the
 * installer to disk while hashing it. It keeps the file only when both the byte count and the
 * SHA-256 digest match the manifest.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Admin;
using App.Resources;

namespace App.Updates;

/// <summary>
/// Client side of the self-update protocol: fetching a product's signed manifest from the update server and
/// downloading the installer it names, verifying the bytes before they are ever staged.
/// </summary>
/// <remarks>
/// The manifest names the latest installer — its version, size, SHA-256 and an ECDSA signature over those. It is only
/// accepted when the signature checks out against the public half of the key baked into
/// <see cref="SigningKey.PublicKey"/>. The downloaded installer is then re-hashed and checked against the manifest.
/// A mirror, a tampered download or a corrupt download therefore can't slip a bad installer past.
/// </remarks>
public static class UpdateDownloader
{
    /// <summary>
    /// A new <see cref="HttpClient"/> with a 15-minute timeout, so a slow download of a multi-MB installer doesn't get
    /// cut off.
    /// </summary>
    public static HttpClient CreateHttpClient() => new() { Timeout = TimeSpan.FromMinutes(15) };

    /// <summary>
    /// Ask the update server whether a newer <paramref name="product"/> installer exists than
    /// <paramref name="currentVersion"/>. Returns <c>null</c> when there's nothing to apply. That is the case when no
    /// signing key is given, the server has no installer of that name, the manifest is unusable or fails signature
    /// verification, or the reported version isn't newer. <paramref name="problem"/> (optional) is called with a
    /// brief reason whenever a manifest is rejected. Network and HTTP errors are passed on to the caller.
    /// </summary>
    public static async Task<UpdatePackage?> FetchManifestAsync(string baseUrl, string product, Version currentVersion, string publicKey, HttpClient httpClient, Action<string>? problem = null, CancellationToken cancellationToken = default)
    {
        // An empty key short-circuits before any network call, and problem is not invoked for it.
        if (publicKey.Length == 0)
            return null;
        // Trimming the trailing slash keeps the appended path from producing a double slash when
        // baseUrl ends in one.
        var manifestUrl = new Uri(UrlNormalizer.NormalizeUrl(baseUrl).TrimEnd('/') + StringTable.GetCachedString1899());
        // A query-only relative reference resolves against manifestUrl by keeping its path and
        // replacing only the query.
        using var reply = await httpClient.GetAsync(new Uri(manifestUrl, "?product=" + product), cancellationToken).ConfigureAwait(false);
        // 404 is checked before EnsureSuccessStatusCode so it means "nothing to apply"; every
        // other non-success status throws HttpRequestException.
        if (reply.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null; // no installer of that name at the server — nothing to do, not an error.
        reply.EnsureSuccessStatusCode();
        // A JSON body of null yields null here, while malformed JSON throws and reaches the
        // caller.
        var info = await reply.Content.ReadFromJsonAsync<UpdateManifest>(JsonHelper.JsonOptions, cancellationToken).ConfigureAwait(false);
        if (info is null)
        {
            problem?.Invoke("update server reported no update");
            return null;
        }
        // Ordinal, case-sensitive comparison; Product is also covered by the signature, so it
        // cannot be swapped after signing.
        if (info.Product != product)
        {
            problem?.Invoke("update server reported product '" + info.Product + "'");
            return null;
        }
        // Parsing happens before the signature check so an unusable version is reported with its
        // own reason.
        if (!Version.TryParse(info.Version, out var incoming))
        {
            problem?.Invoke("update server reported unparseable version '" + info.Version + "'");
            return null;
        }
        // Sanity-check the sizes/digests before they're ever trusted — the signature check confirms they came from
        // the publisher, not that they're well-formed, and nobody on a staging download meter should have to deal
        // with a manifest claiming a 200-exabyte installer.
        if (info.Size < 1 || info.Size > 500L * 1024 * 1024 || info.Sha256.Length != 64)
        {
            // 500L * 1024 * 1024 is 524,288,000 bytes; 64 characters is the hex length of a
            // 32-byte SHA-256 digest.
            problem?.Invoke("update server reported an implausible size/hash");
            return null;
        }
        // Verify rebuilds the signed bytes from the received fields, so a changed product,
        // version, hash or size makes it false, as does a key or signature that fails to decode.
        if (!info.Verify(publicKey))
        {
            problem?.Invoke(StringTable.GetCachedString1906() + info.Version + StringTable.GetCachedString1907());
            return null;
        }
        // An equal version also returns null. For example, incoming 2.1.0 against current 2.0.5
        // proceeds, while 2.0.5 against 2.0.5 stops. A version written as 2.1 has an undefined
        // build component and compares lower than 2.1.0.
        if (incoming <= currentVersion)
            return null;
        // The download address is not covered by the signature; the size and hash that
        // DownloadPackageAsync enforces are.
        return new UpdatePackage(info, incoming, new Uri(manifestUrl, "?product=" + product + StringTable.GetCachedString1908()));
    }

    /// <summary>
    /// Download the <paramref name="package"/> installer to <paramref name="destinationPath"/>, overwriting any file
    /// already there. The file is streamed and hashed as it goes. The total written is checked against the manifest's
    /// size and the digest against its SHA-256. Any partial copy is deleted on a mismatch or a network error.
    /// </summary>
    public static async Task DownloadPackageAsync(UpdatePackage package, string destinationPath, IProgress<double>? progress, HttpClient httpClient, CancellationToken cancellationToken = default)
    {
        // GetFullPath first makes a bare relative file name yield a real directory, so the
        // destination folder exists before the FileStream opens.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
            // rather than buffered whole in memory.
            using var reply = await httpClient.GetAsync(package.FileUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            reply.EnsureSuccessStatusCode();
            await using var source = await reply.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // FileMode.Create truncates any existing file, and FileShare.None keeps other handles
            // off the file while it is being written.
            await using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024, useAsync: true);
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[80 * 1024];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The check runs before the chunk is hashed or written, so the file never grows
                // past the manifest size. For example, with Size 1000 and two 800-byte reads, the
                // second read makes total 1600 and throws without writing it.
                if (total > package.Manifest.Size)
                    throw new InvalidDataException("update file is larger than the manifest claims");
                digest.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Because total never exceeds Size, the reported fraction stays within 0 to 1; 40
                // MiB of an 80 MiB installer reports 0.5. A manifest from FetchManifestAsync has
                // Size of at least 1, so the division has a nonzero divisor.
                progress?.Report((double)total / package.Manifest.Size);
            }
            // This catches a stream that ends early, which the per-chunk check cannot see.
            if (total != package.Manifest.Size)
                throw new InvalidDataException("update file is smaller than the manifest claims");
            // ToHexString yields 64 upper-case characters, so the comparison ignores case against
            // the manifest's lower-case hash.
            if (!string.Equals(Convert.ToHexString(digest.GetHashAndReset()), package.Manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("update file does not match its manifest hash");
        }
        catch
        {
            // A failed or mismatched transfer must never be left where a caller could mistake it for an installer.
            try { File.Delete(destinationPath); } catch { }
            // The using-declared streams are disposed when the try block exits, before this catch
            // runs, so the delete can succeed. Cancellation lands here too. The bare throw
            // rethrows the original exception, and a failed delete is swallowed so it cannot
            // replace that exception.
            throw;
        }
    }
}

/// <summary>
/// A newer installer found on the update server: its verified manifest, its parsed version and its download address.
/// </summary>
public sealed record UpdatePackage(UpdateManifest Manifest, Version Version, Uri FileUri);

/// <summary>
/// The latest-installer manifest, as served by the update server and consumed by the updater.
/// </summary>
public sealed record UpdateManifest(string Product, string Version, string Sha256, long Size, string Signature)
{
    /// <summary>Whether <paramref name="requested"/> is one of the two names this check accepts.</summary>
    public static bool IsAllowedAlgorithm(string requested)
        => requested == StringTable.GetString57() || requested == StringTable.GetString210();

    /// <summary>
    /// The exact bytes the signature covers: a fixed prefix, then the manifest fields in a fixed order — product,
    /// version, lower-cased hash, size — separated by line feeds, as UTF-8. The publisher signs these same bytes; keep
    /// the two in step.
    /// </summary>
    public static byte[] GetSigningBytes(string product, string version, string sha256, long size)
        => Encoding.UTF8.GetBytes($"{StringTable.GetString209()}{product}\n{version}\n{sha256.ToLowerInvariant()}\n{size}");

    /// <summary>
    /// Sign a manifest with the private half of the key. The result is what goes in <see cref="Signature"/>. It uses
    /// the same canonical form that <see cref="Verify"/> checks against.
    /// </summary>
    public static UpdateManifest Sign(ECDsa key, string product, string version, string sha256, long size)
    {
        // SignData hashes the canonical bytes with SHA-256 itself and, like VerifyData, uses its
        // default signature format, so Sign and Verify agree.
        var bytes = key.SignData(GetSigningBytes(product, version, sha256, size), HashAlgorithmName.SHA256);
        // Storing the hash lower-cased keeps the record identical to the text that was signed.
        return new UpdateManifest(product, version, sha256.ToLowerInvariant(), size, Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Check <see cref="Signature"/> against the four fields, using the base64 SPKI public key in
    /// <paramref name="publicKey"/>. Any parse failure returns <c>false</c> rather than throwing. That covers a key
    /// that isn't one and a signature that doesn't decode.
    /// </summary>
    public bool Verify(string publicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            // Trim tolerates whitespace around the key; the key must be DER-encoded
            // SubjectPublicKeyInfo, and the bytes-read count is not needed.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _);
            return ecdsa.VerifyData(GetSigningBytes(Product, Version, Sha256, Size), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256);
        }
        catch
        {
            // Every exception becomes a rejection, so FetchManifestAsync reports it as a failed
            // signature rather than throwing.
            return false;
        }
    }
}
