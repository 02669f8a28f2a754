/*
 * Converts selections to and from the stored (mode, id) snapshot pair. It also answers region
 * questions about manual picks and server rows by comparing the logical names from
 * NodeName.LogicalName, using the raw id when none is derived. Because regions are compared rather
 * than exact ids, a pick can still match after a server list changes.
 */
namespace SyveZa.Core;

public static class ServerSelectionRules
{
    public const string StoredAuto = "auto";
    public const string StoredManual = "manual";

    /// A null or unknown mode, or a manual mode without an id, reads back as `Auto`.
    public static ServerSelection FromSnapshot(string? mode, string? selectedId)
        => string.Equals(mode, StoredManual, StringComparison.Ordinal) && !string.IsNullOrEmpty(selectedId)
            ? new ServerSelection.Manual(selectedId)
            : new ServerSelection.Auto();

    /// Only `(null, id)` is a legacy snapshot: an id stored before the mode key existed.
    public static bool IsLegacySnapshot(string? mode, string? selectedId)
        => mode is null && !string.IsNullOrEmpty(selectedId);

    /// <summary>
    /// Round trip: Manual("x") gives ("manual", "x"), which FromSnapshot reads back as Manual("x");
    /// Auto gives ("auto", null).
    /// </summary>
    public static (string Mode, string? Id) ToSnapshot(ServerSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        return selection switch
        {
            ServerSelection.Manual m => (StoredManual, m.ServerId),
            ServerSelection.Auto => (StoredAuto, null),
            _ => throw new ArgumentOutOfRangeException(nameof(selection))
        };
    }

    public static string RegionOfId(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // An id with no derivable logical name is its own region, so it matches only ids with an
        // identical fallback.
        return NodeName.LogicalName(id) ?? id;
    }

    public static bool SameRegion(ServerSelection a, ServerSelection b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        // Auto carries no id, so any pair involving Auto is never the same region, including two
        // Auto selections.
        return a is ServerSelection.Manual ma && b is ServerSelection.Manual mb
            && string.Equals(RegionOfId(ma.ServerId), RegionOfId(mb.ServerId), StringComparison.Ordinal);
    }

    /// The selection is kept unchanged across a refresh of the server list.
    public static ServerSelection AfterRefresh(ServerSelection current, IReadOnlyList<string> serverIds)
    {
        // Null arguments still throw even though the list is not otherwise used.
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(serverIds);
        return current;
    }

    public static string? HighlightedId(ServerSelection selection, IReadOnlyList<string> serverIds)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(serverIds);
        if (selection is not ServerSelection.Manual m) return null;
        // An exact id match wins first; if the picked id is no longer listed, the first listed id
        // in the same region is highlighted instead, and null means the region has no row at all.
        foreach (var id in serverIds)
            if (string.Equals(id, m.ServerId, StringComparison.Ordinal)) return m.ServerId;
        var region = RegionOfId(m.ServerId);
        foreach (var id in serverIds)
            if (string.Equals(RegionOfId(id), region, StringComparison.Ordinal)) return id;
        return null;
    }

    /// The pick is in this row's region but the exit is in another region.
    public static bool PickedElsewhere(ServerSelection selection, string rowId, string? exitId)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(rowId);
        // With no exit id, or with an Auto selection, nothing is reported as picked elsewhere.
        if (selection is not ServerSelection.Manual m || exitId is null) return false;
        var region = RegionOfId(rowId);
        return string.Equals(RegionOfId(m.ServerId), region, StringComparison.Ordinal)
            && !string.Equals(RegionOfId(exitId), region, StringComparison.Ordinal);
    }
}
