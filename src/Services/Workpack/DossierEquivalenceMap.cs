using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Union-Find map that determines whether two DossierId values (from different .iwp
/// versions / catalogs) belong to the same equipment dossier.
///
/// Usage: Build it once, then call <see cref="AreSameDossier"/> to compare any two IDs.
/// </summary>
public class DossierEquivalenceMap
{
    /// <summary>
    /// Maps an id to its parent. Ids absent from the map are their own root, so only ids seen in a
    /// BU map entry take space.
    /// </summary>
    private readonly Dictionary<long, long> _parent = new();

    private DossierEquivalenceMap()
    {
    }

    /// <summary>
    /// Builds the equivalence map using the BU maps of both .iwp versions.
    /// </summary>
    /// <param name="buMapA">bu_map.json entries from .iwp A (may be empty for newer format)</param>
    /// <param name="buMapB">bu_map.json entries from .iwp B (may be empty for newer format)</param>
    public static DossierEquivalenceMap Build(List<BuMapEntry> buMapA, List<BuMapEntry> buMapB)
    {
        var equivalenceMap = new DossierEquivalenceMap();

        // Merge both sets so we have every known old→new mapping from both files.
        // Duplicate buMapIds (same row appearing in both) are naturally handled by Union.
        foreach (var entry in Merge(buMapA, buMapB))
        {
            equivalenceMap.Union(entry.OldId, entry.NewId);
        }

        return equivalenceMap;
    }

    /// <summary>
    /// Combines both maps, deduplicating on buMapId so we make a single Union call per row.
    /// </summary>
    private static List<BuMapEntry> Merge(List<BuMapEntry> a, List<BuMapEntry> b)
    {
        // When one side is empty the other list is returned without deduplication. A repeated
        // Union of the same pair returns early.
        if (a.Count == 0) return b;
        if (b.Count == 0) return a;

        // DistinctBy keeps the first occurrence, so an entry from A wins over one from B with the
        // same BuMapId.
        return a.Concat(b).DistinctBy(e => e.BuMapId).ToList();
    }

    /// <summary>
    /// Returns <c>true</c> if <paramref name="id1"/> and <paramref name="id2"/> refer to the
    /// same equipment dossier across the two .iwp versions.
    /// </summary>
    public bool AreSameDossier(long id1, long id2)
    {
        if (id1 == id2) return true;
        return Find(id1) == Find(id2);
    }

    /// <summary>
    /// Returns the canonical (representative) ID for the equivalence class of <paramref name="id"/>.
    /// When no mapping exists for an ID, the ID itself is returned.
    /// </summary>
    public long FindCanonical(long id) => Find(id);

    // ------------------------------------------------------------------
    // Union-Find internals
    // ------------------------------------------------------------------

    /// <summary>Finds the root representative of the set containing <paramref name="id"/>, with path compression.</summary>
    private long Find(long id)
    {
        // If this ID has never been seen, it is its own root
        if (!_parent.TryGetValue(id, out var parent))
            return id;

        // Path compression: point directly to the grandparent on the way up
        while (parent != id)
        {
            // Example: with 5→3→1 and 1 the root, Find(5) sets _parent[5] = 1, moves to 1 and
            // stops. Every stored parent has its own entry because Union calls EnsureNode on both
            // roots.
            _parent[id] = _parent.TryGetValue(parent, out var grandParent) ? grandParent : parent;
            id = _parent[id];
            _parent.TryGetValue(id, out parent);
        }

        return id;
    }

    /// <summary>Merges the sets containing <paramref name="a"/> and <paramref name="b"/>.</summary>
    private void Union(long a, long b)
    {
        var rootA = Find(a);
        var rootB = Find(b);

        if (rootA == rootB) return;

        // Gives each root a self-entry that Find can stop on.
        EnsureNode(rootA);
        EnsureNode(rootB);

        // Attach the larger root under the smaller root for stability
        if (rootA < rootB)
            _parent[rootB] = rootA;
        else
            _parent[rootA] = rootB;
    }

    /// <summary>Ensures <paramref name="id"/> has an explicit parent pointer (initialises to self if new).</summary>
    private void EnsureNode(long id)
    {
        _parent.TryAdd(id, id);
    }
}
