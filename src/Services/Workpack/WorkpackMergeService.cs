/*
 * Compares two workpack catalogs and then builds a third, merged catalog from the user's choice
 * for each checksheet. CompareWorkpacksAsync loads both catalogs and their dossier equivalence
 * maps and keeps them on the instance. MergeWorkpacksAsync reads that stored state, so it only
 * works after a comparison on the same instance. The merge clones the kept checksheets into a new
 * catalog, adds leftover documents and associated equipment from both sources, and saves
 * everything in one call. It then copies files, the IQS file and a merged ADHD file into the new
 * workpack folder.
 */
using System.Collections.Generic;
using System.Linq;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Models.Inspections;
using LorraTix.Services.Device;
using LorraTix.Services.IO;
using LorraTix.Utilities.IO;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Services.Workpack;

public class WorkpackMergeService
{
    private readonly IDbContextFactory<InspectionContext> _dbFactory;
    private readonly IPathService _pathService;
    private readonly WorkpackCatalogLoader _catalogLoader;
    private readonly ChecksheetComparisonService _comparisonService;
    private readonly ChecksheetCloningService _cloningService;
    private readonly WorkpackFileMerger _fileMerger;
    private readonly AdhdMerger _adhdMerger;
    private readonly IKeepAwakeService _keepAwake;

    public WorkpackMergeService(
        IDbContextFactory<InspectionContext> dbFactory,
        IPathService pathService,
        WorkpackCatalogLoader catalogLoader,
        ChecksheetComparisonService comparisonService,
        ChecksheetCloningService cloningService,
        WorkpackFileMerger fileMerger,
        AdhdMerger adhdMerger,
        IKeepAwakeService keepAwake)
    {
        _dbFactory = dbFactory;
        _pathService = pathService;
        _catalogLoader = catalogLoader;
        _comparisonService = comparisonService;
        _cloningService = cloningService;
        _fileMerger = fileMerger;
        _adhdMerger = adhdMerger;
        _keepAwake = keepAwake;
    }

    /// <summary>
    /// These four properties stay null until CompareWorkpacksAsync has finished.
    /// </summary>
    public List<ChecksheetResolveOption> MergeResult { get; private set; }
    public Catalog Catalog1 { get; private set; }
    public Catalog Catalog2 { get; private set; }
    public DossierEquivalenceMap EquivalenceMap { get; private set; }

    public async Task<List<ChecksheetResolveOption>> CompareWorkpacksAsync(
        Guid catalogId1, Guid catalogId2, IProgress<string> progress)
    {
        using IDisposable awake = _keepAwake.RequestActive();

        Catalog1 = await _catalogLoader.LoadCatalogAsync(catalogId1);
        Catalog2 = await _catalogLoader.LoadCatalogAsync(catalogId2);

        progress.Report("Loading dossier equivalence maps...");
        var buMap1 = await LoadBuMapAsync(catalogId1);
        var buMap2 = await LoadBuMapAsync(catalogId2);
        // A catalog without a bu_map_eq.json file contributes an empty list here, so the map can
        // still be built.
        EquivalenceMap = DossierEquivalenceMap.Build(buMap1, buMap2);

        var result = _comparisonService.CompareCatalogs(Catalog1, Catalog2, EquivalenceMap, progress);
        MergeResult = result;
        return result;
    }

    /// <summary>
    /// Loads a catalog's dossier equivalence map (bu_map_eq.json). Returns an empty
    /// list if the file doesn't exist or deserializes to null.
    /// </summary>
    private static async Task<List<BuMapEntry>> LoadBuMapAsync(Guid catalogId)
    {
        string path = Paths.BuMapEq(catalogId);
        if (!File.Exists(path)) return [];
        string json = await File.ReadAllTextAsync(path);
        return LorraTix.Inspection.Manager.Serialization.JsonSerializer.Deserialize<List<BuMapEntry>>(json) ?? [];
    }

    public async Task<Catalog> MergeWorkpacksAsync(
        List<ChecksheetResolveOption> mergeResult,
        string workpackName,
        IProgress<string> progress)
    {
        using IDisposable awake = _keepAwake.RequestActive();

        // Any option with either side still NotResolved aborts the merge before a context is
        // created or anything is written.
        if (mergeResult.Any(option =>
                option.Checksheet1ResolveAction == ResolveAction.NotResolved ||
                option.Checksheet2ResolveAction == ResolveAction.NotResolved))
        {
            throw new InvalidOperationException("All checksheets must be resolved before merging.");
        }

        // Null catalogs mean no comparison has been run on this instance.
        if (Catalog1 == null || Catalog2 == null)
        {
            throw new InvalidOperationException("Original catalogs are not loaded.");
        }

        var newCatalog = CreateMergedCatalog(Catalog1, Catalog2, workpackName);

        // One context collects all additions, and nothing reaches the database until
        // SaveChangesAsync. An exception while cloning therefore leaves the database unchanged.
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.Catalogs.Add(newCatalog);

        // Each option yields two candidates, and those marked Remove or with a null checksheet are
        // dropped. For example, an option with Checksheet1 kept and Checksheet2 null contributes
        // one entry.
        var selectedChecksheets = mergeResult
            .SelectMany(option => new[]
            {
                new { Checksheet = option.Checksheet1, Action = option.Checksheet1ResolveAction },
                new { Checksheet = option.Checksheet2, Action = option.Checksheet2ResolveAction }
            })
            .Where(resolve => resolve.Action != ResolveAction.Remove && resolve.Checksheet != null)
            .ToArray();

        int copiedChecksheets = 0;
        foreach (var resolve in selectedChecksheets)
        {
            // The pre-increment makes the messages run from 1/N to N/N.
            progress.Report($"Copying checksheet {++copiedChecksheets}/{selectedChecksheets.Length}...");
            var checksheet = _cloningService.CloneChecksheet(resolve.Checksheet, resolve.Action);
            _cloningService.ResetChecksheetForInsert(checksheet, newCatalog.Id);
            newCatalog.Checksheets.Add(checksheet);
        }

        progress.Report("Creating new workpack...");
        newCatalog.RemapLinkedEntities();
        AddRemainingDocs(db, newCatalog);
        MergeAssociatedEquipment(db, newCatalog);
        // Saving happens before any file work. If a later file copy or the ADHD merge fails, the
        // new catalog is already stored.
        await db.SaveChangesAsync();

        progress.Report("Copying documents...");
        await _fileMerger.CopyFilesAsync([Catalog1, Catalog2], newCatalog);

        progress.Report("Copying IQS file...");
        _fileMerger.CopyIqsFile(Catalog1, newCatalog);

        progress.Report("Merging ADHD data...");
        // The ADHD file is written as adhd.json inside the new catalog's workpack folder.
        string adhdPath = Path.Combine(_pathService.GetWorkpackPath(newCatalog.Id), "adhd.json");
        await _adhdMerger.CreateAdhdFileAsync(newCatalog, Catalog1, Catalog2, EquivalenceMap, adhdPath);

        return newCatalog;
    }

    private void AddRemainingDocs(InspectionContext db, Catalog newCatalog)
    {
        // These are the IDs of documents already attached through the cloned checksheets, so those
        // documents are not added a second time.
        var assignedDocIds = newCatalog.Checksheets.SelectMany(ics => ics.Documents).Select(d => d.Id).ToHashSet();

        // Documents are read untracked from both source workpacks, and DistinctBy keeps one per
        // Id. The query is lazy and runs when AddRange enumerates it. The final filter compares
        // each Id as it stands after CloneLinkedEntities.
        var remainingDocs = db.Documents
            .AsNoTracking()
            .Where(d => d.WorkpackId == Catalog1.Id || d.WorkpackId == Catalog2.Id)
            .AsEnumerable()
            .DistinctBy(doc => doc.Id)
            .CloneLinkedEntities(newCatalog.Id)
            .Where(doc => assignedDocIds.All(id => id != doc.Id));

        db.Documents.AddRange(remainingDocs);
    }

    private void MergeAssociatedEquipment(InspectionContext db, Catalog newCatalog)
    {
        // Devices from both catalogs are grouped by Certificate. Every item in a group shares that
        // key, so the stable descending sort keeps the first device read for each certificate.
        var newEquipment = db.AssociatedDevices
            .AsNoTracking()
            .Where(d => d.CatalogId == Catalog1.Id || d.CatalogId == Catalog2.Id)
            .AsEnumerable()
            .GroupBy(eq => eq.Certificate)
            .Select(group => group.OrderByDescending(eq => eq.Certificate).First())
            .ToList()
            .CloneLinkedEntities(newCatalog.Id)
            .Select(equipment => new
            {
                equipment,
                isTracked = db.ChangeTracker.Entries<AssociatedDevice>()
                    .Any(e => e.Entity.Certificate == equipment.Certificate && e.Entity.CatalogId == equipment.CatalogId)
            })
            .Where(a => !a.isTracked)
            .Select(a => a.equipment);

        foreach (var equipment in newEquipment)
        {
            db.AssociatedDevices.Add(equipment);
        }
    }

    /// <summary>
    /// IqsId, Project and AppVersion come from the first catalog only. The catalog Id and the
    /// WorkpackPath folder name use two separate new GUIDs, so the folder name does not equal the
    /// Id.
    /// </summary>
    private static Catalog CreateMergedCatalog(Catalog catalog1, Catalog catalog2, string name)
    {
        return new Catalog
        {
            Id = Guid.NewGuid(),
            Name = name,
            IqsId = catalog1.IqsId,
            Version = Catalog.CurrentVersion,
            MetaData = new Metadata
            {
                CreatedBy = "MergeFunction",
                CreatedDt = DateTime.Now.ToString("o"),
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Type = "Regular",
                Version = 6.ToString(),
                AppVersion = catalog1.MetaData.AppVersion
            },
            Checksheets = [],
            Project = catalog1.Project,
            Adhd = [],
            WorkpackPath = Path.Combine("Workpacks", $"{Guid.NewGuid()}")
        };
    }
}
