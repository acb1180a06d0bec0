/*
 * Declares immutable positional records with value equality that carry session audit entries,
 * subscription state, agent builds, deployment links and server connection settings.
 */
using System;

namespace Admin
{
    /// <summary>
    /// Detail defaults to null, so callers may omit it.
    /// </summary>
    public sealed record SessionAuditEntry(
        DateTime TimeUtc, string Event, string? Technician, string? Machine,
        string? User, string? Ip, int? Seconds, bool Unattended, string? Detail = null);

    public sealed record Subscription(string Plan, DateTime? ExpiresUtc);

    /// <summary>
    /// OnDemand, Google and Mobile default to false.
    /// </summary>
    public sealed record AgentBuild(string Name, string Version, int Proto, bool DownloadReady,
                                    bool OnDemand = false, bool Google = false, bool Mobile = false);

    public sealed record DeploymentLinks(string? SupportUrl, string? SetupUrl, string? OpenAppUrl,
        bool AndroidReady, string? AndroidDownloadUrl, string? IosInstallUrl, bool SecureSetup);

    public sealed record ServerConnection(string? Server, string? OrgKey, string? Brand);
}
