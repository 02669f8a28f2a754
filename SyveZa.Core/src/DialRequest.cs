/*
 * Groups the inputs for planning a dial: the intent, the selection, a pinned target id and the
 * servers.
 */
using System.Collections.Generic;

namespace SyveZa.Core;

public sealed record DialRequest(
    ChainIntent Intent,
    ServerSelection Selection,
    string PinnedTargetId,
    IReadOnlyList<PlanServer> Servers);
