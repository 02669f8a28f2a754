/*
 * Defines the connect command for the host and its candidate entries as immutable records. Their
 * ToString text keeps a few identity fields and replaces the engine config JSON and the lists with
 * sizes and counts.
 */
using System.Collections.Generic;
using System.Text;
namespace SyveZa.Core
{
    public sealed record HostConnectCandidate(string Name, string Protocol, string EngineConfigJson, string ProbeHost, int ProbePort)
    {
        /// <summary>
        /// ToString shows Name and Protocol, then the config as a UTF-8 byte count, so "{}" gives
        /// config_bytes=2 and null gives 0. ProbeHost and ProbePort are left out.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Name = ")
                .Append(Name)
                .Append(", Protocol = ")
                .Append(Protocol)
                .Append(", config_bytes=")
                .Append(Encoding.UTF8.GetByteCount(EngineConfigJson ?? string.Empty).ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            // Returning true tells ToString that members were written, so it adds a space before
            // the closing brace.
            return true;
        }
    }
    public sealed record HostConnect(
        string AttemptId,
        string ServerName,
        string Transport,
        int HandshakeBudgetMs,
        bool ProofGate,
        int? ProofBudgetMs = null,
        bool? Race = null,
        bool? ProbeLine = null,
        bool? Hy2First = null,
        bool? Ipv6 = null,
        string EngineConfigJson = null,
        IReadOnlyList<HostConnectCandidate> Candidates = null,
        IReadOnlyList<string> ProbeAnchors = null,
        IReadOnlyList<string> BaselineHosts = null) : HostCommand
    {
        /// <summary>
        /// Overrides the HostCommand printing without calling it, and leaves out ProofGate and the
        /// optional settings. A null list counts as 0, so two candidates and null anchors print
        /// candidates=2, anchors=0.
        /// </summary>
        protected override bool PrintMembers(StringBuilder builder)
        {
            var culture = global::System.Globalization.CultureInfo.InvariantCulture;
            builder.Append("AttemptId = ")
                .Append(AttemptId)
                .Append(", ServerName = ")
                .Append(ServerName)
                .Append(", Transport = ")
                .Append(Transport)
                .Append(", HandshakeBudgetMs = ")
                .Append(HandshakeBudgetMs.ToString(culture))
                .Append(", config_bytes=")
                .Append(Encoding.UTF8.GetByteCount(EngineConfigJson ?? string.Empty).ToString(culture))
                .Append(", candidates=")
                .Append((Candidates?.Count ?? 0).ToString(culture))
                .Append(", anchors=")
                .Append((ProbeAnchors?.Count ?? 0).ToString(culture))
                .Append(", baseline_hosts=")
                .Append((BaselineHosts?.Count ?? 0).ToString(culture));
            return true;
        }
    }
}
