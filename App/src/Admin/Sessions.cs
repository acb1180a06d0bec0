/*
 * Defines the record describing a connected computer, which picks its display title from several
 * optional names, and the message records for credentials, codes, sessions and display requests.
 */
namespace Admin
{
    public sealed record AgentInfo(
        string Id,
        string Code,
        string Machine,
        string User,
        string Os,
        string Ip,
        DateTime SinceUtc,
        string BusyWith,
        bool Unattended = false,
        string? Label = null,
        string? Platform = null,
        InputCapabilities? Capabilities = null,
        bool Mine = false,
        string? Name = null,
        string? Nickname = null)
    {
        [System.Text.Json.Serialization.JsonIgnore]
        public string Title => FirstOf(Unattended ? Label : null, Nickname, Name, Machine) ?? "PC";

        /// <summary>
        /// Null, empty and whitespace-only names are skipped, and the result is null if none
        /// remain.
        /// </summary>
        private static string? FirstOf(params string?[] names)
            => names.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
    }

    public sealed record InputCapabilities;
}

namespace App.Events
{
    public sealed record ClientCredentials(string ClientId, string Code, string OrgName) : Admin.ProtocolMessage;
    public sealed record CodeRequest(string Code) : Admin.ProtocolMessage;
    public sealed record SessionRequest(string SessionId, string TechName, string OrgName, string? ContinuesFrom = null) : Admin.ProtocolMessage;

    public sealed record DisplayRequest(string DisplayName, string OrgName) : Admin.ProtocolMessage;

    public sealed record SessionAcceptance(string SessionId, bool Accept) : Admin.ProtocolMessage;
}
