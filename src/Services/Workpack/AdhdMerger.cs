using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Serialization;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Writes the adhd.json of a merged workpack from the ADHD entries of both source workpacks.
/// </summary>
public class AdhdMerger
{
    /// <summary>
    /// Keeps the entries whose dossier is that of a sheet of the merged workpack (directly or
    /// through the equivalence map), each DefectsId once, catalog 1 first. Entries are keyed by
    /// their dossier id, as the import ignores the keys.
    /// </summary>
    public async Task CreateAdhdFileAsync(Catalog newCatalog, Catalog catalog1, Catalog catalog2,
        DossierEquivalenceMap equivalenceMap, string adhdPath)
    {
        var dossierIds = newCatalog.Checksheets
            .Select(cs => cs.DossierId)
            .Where(id => id != 0)
            .Distinct()
            .ToList();

        var adhd = new Adhd
        {
            UserDefect = new Dictionary<string, List<UserDefect>>(),
            Defect = new Dictionary<string, List<Defect>>(),
            Action = new Dictionary<string, List<Inspection.Manager.Models.Workpack.ADHD.Action>>()
        };
        var seenDefectIds = new HashSet<int>();

        foreach (var detail in (catalog1.Adhd ?? []).Concat(catalog2.Adhd ?? []))
        {
            if (!long.TryParse(detail.DossierId, out var dossierId))
                continue;
            if (!dossierIds.Any(id => equivalenceMap.AreSameDossier(id, dossierId)))
                continue;
            if (!seenDefectIds.Add(detail.DefectsId))
                continue;

            var key = dossierId.ToString();
            switch (detail)
            {
                case UserDefect userDefect:
                    Add(adhd.UserDefect, key, userDefect);
                    break;
                case Defect defect:
                    Add(adhd.Defect, key, defect);
                    break;
                case Inspection.Manager.Models.Workpack.ADHD.Action action:
                    Add(adhd.Action, key, action);
                    break;
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(adhdPath)!);
        await File.WriteAllTextAsync(adhdPath, JsonSerializer.Serialize(adhd));
    }

    private static void Add<T>(Dictionary<string, List<T>> entries, string key, T detail)
    {
        if (!entries.TryGetValue(key, out var list))
            entries[key] = list = new List<T>();
        list.Add(detail);
    }
}
