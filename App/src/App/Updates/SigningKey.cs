/*
 * Reads the update-signing public key once from the assembly's metadata attributes and exposes it,
 * with a flag for whether one exists.
 */
using System.Linq;
using System.Reflection;

namespace App.Updates;

/// <summary>
/// The update-signing public key, baked into the assembly at build time as an assembly-metadata attribute
/// (<c>&lt;AssemblyMetadata Include="RemoteShared.UpdateSigningKey" Value="..." /&gt;</c>). Empty when the build
/// carries none.
/// </summary>
public static class SigningKey
{
    /// <summary>
    /// Runs once on first access; the first attribute with the matching key wins, and a missing
    /// attribute or value becomes an empty string.
    /// </summary>
    private static readonly string publicKey = typeof(SigningKey).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "RemoteShared.UpdateSigningKey")?.Value?.Trim() ?? "";

    /// <summary>The build-injected public half of the update-signing key, or empty if this build has none.</summary>
    public static string PublicKey => publicKey;

    /// <summary>
    /// An empty key makes FetchManifestAsync return null without contacting the server.
    /// </summary>
    public static bool Available => PublicKey.Length > 0;
}
