using LorraTix.Inspection.Manager.Compatibility;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Services.Device;
using Microsoft.Extensions.Logging;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Loads and converts an .iwp v4 file to the latest format.
/// Orchestrates catalog loading, inspection question conversion, and data import.
/// </summary>
public partial class LoadOldWorkpackService : LoadWorkpackService
{
    private readonly OldChecksheetConverter _checksheetConverter;
    private readonly OldWorkpackDataImporter _dataImporter;

    public LoadOldWorkpackService(InspectionContext db, IKeepAwakeService keepAwake,
        OldChecksheetConverter checksheetConverter, OldWorkpackDataImporter dataImporter)
        : base(db, keepAwake)
    {
        _checksheetConverter = checksheetConverter;
        _dataImporter = dataImporter;
    }

    /// <summary>
    /// Every step adds to Db; the questions, devices, catalog and ADHD rows are saved as they are added.
    /// </summary>
    public override async Task<Catalog> LoadAsync(Guid id, string name, string path)
    {
        // Keeps the device awake for the whole conversion; released when the method returns or
        // throws.
        using var keepAwake = KeepAwake.RequestActive();

        var catalog = await LoadCatalogAsync(id, name, path);
        var iqs = await LoadInspectionQuestionsAsync(path);

        await ImportWorkpackDataAsync(Db, path, id);

        // First throws InvalidOperationException when no inspection questions were loaded. Only
        // the first entry's IqsId is used.
        catalog.IqsId = iqs.First().IqsId;

        ReplaceDocuments(catalog);

        await _checksheetConverter.ConvertChecksheetAsync(catalog, iqs);
        await _dataImporter.ReplaceAssociatedDevicesAsync(Db, catalog, id);
        await AddIfNotExists(catalog);
        // ADHD rows refer to the catalog, so they are saved once the catalog is stored.
        await _dataImporter.ImportAdhdAsync(Db, path, id);
        await _checksheetConverter.CreateHeaderFileAsync(catalog);

        await Db.SaveChangesAsync();
        return catalog;
    }

    private static async Task<Catalog> LoadCatalogAsync(Guid id, string name, string path)
    {
        var catalog = JsonSerializerV4.Deserialize<Catalog>(
            await File.ReadAllTextAsync(Path.Combine(path, Catalog.Filename)));
        catalog.Id = id;
        catalog.Name = name;
        catalog.WorkpackPath = path;
        // The converted catalog carries version 6, though the v4 source had no version.
        catalog.Version = Catalog.CurrentVersion;

        // Points every checksheet and its photos at the new catalog id.
        catalog.Checksheets.ForEach(ics => ics.WorkpackId = id);
        catalog.Checksheets.SelectMany(ics => ics.Photos ?? []).ToList().ForEach(photo => photo.WorkpackId = id);

        return catalog;
    }

    private async Task ImportWorkpackDataAsync(InspectionContext db, string path, Guid catalogId)
    {
        await _dataImporter.ImportAssociatedEquipmentAsync(db, path, catalogId);
    }
}
