using System.Threading;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Services.Device;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Loads an iWP by reading the catalog.json file.
/// </summary>
public class LoadWorkpackService(InspectionContext db, IKeepAwakeService keepAwake) : ILoadWorkpackService
{
    protected readonly InspectionContext Db = db;
    protected readonly IKeepAwakeService KeepAwake = keepAwake;

    /// <inheritdoc />
    public virtual async Task<Catalog> LoadAsync(Guid id, string name, string path)
    {
        // Disposed when the method returns, so the device stays awake for the whole load,
        // including the database saves.
        using var _ = KeepAwake.RequestActive();

        var json = await File.ReadAllTextAsync(Path.Combine(path, Catalog.Filename), CancellationToken.None);
        var catalog = JsonSerializer.Deserialize<Catalog>(json);
        // The id is set before the linking steps, which copy it into documents, devices, photos
        // and details.
        catalog.Id = id;
        catalog.Name = name;
        catalog.WorkpackPath = path;

        // Questions are stored first so that ReplaceIqs can copy their ids into the checksheet
        // fields.
        var iqsList = await LoadInspectionQuestionsAsync(path);

        ReplaceDocuments(catalog);
        RemoveIds(catalog);
        ReplaceIqs(catalog, iqsList);
        ReplaceAssociatedDevices(catalog);
        RebindForeignKeys(catalog);

        await AddIfNotExists(catalog);

        return catalog;
    }

    /// <summary>
    /// The result of deserialization will not have foreign keys set.
    /// As EF will reassign the ids, this is done manually.
    /// </summary>
    /// <param name="cat">The workpack that has not set foreign key fields.</param>
    private static void RebindForeignKeys(Catalog cat)
    {
        foreach (var photo in cat.Checksheets.SelectMany(checksheet => checksheet.Photos))
            photo.WorkpackId = cat.Id;

        if (cat.Adhd == null)
            return;

        foreach (var adhdDetail in cat.Adhd) 
            adhdDetail.CatalogId = cat.Id;
    }

    /// <summary>
    /// Check if iWP is already in the database otherwise add it.
    /// </summary>
    /// <param name="catalog">The iWP to add.</param>
    protected async Task AddIfNotExists(Catalog catalog)
    {
        // Catalogs are matched by folder path. If one is already stored, the new catalog is
        // returned without being saved.
        if (Db.Catalogs.Any(iwp => iwp.WorkpackPath == catalog.WorkpackPath))
            return;

        await Db.Catalogs.AddAsync(catalog);
        await Db.SaveChangesAsync();
    }

    /// <summary>
    /// Sets all id fields to Guid.Empty.
    /// The deserialization result will have ids set,
    /// however as EF manages ids themselves, those don't affect the result.
    /// </summary>
    /// <param name="catalog">The catalog whose ids to clear.</param>
    private static void RemoveIds(Catalog catalog)
    {
        catalog.Checksheets.ForEach(ics => ics.Id = Guid.Empty);
        // Clears the ids of checksheets, of sections at every depth and of their fields. Documents
        // and devices keep theirs.
        RemoveSectionIds(catalog.Checksheets.SelectMany(ics => ics.Sections).ToList());
    }

    private static void RemoveSectionIds(List<ChecksheetSection> sections)
    {
        sections.ForEach(section => section.Id = Guid.Empty);
        sections.SelectMany(section => section.Fields).ToList().ForEach(field => field.Id = Guid.Empty);

        // Recursion ends once no section at this level has child sections.
        if (!sections.Any(section => section.Sections is { Count: > 0 }))
            return;

        RemoveSectionIds(sections.SelectMany(section => section.Sections ?? []).ToList());
    }

    /// <summary>
    /// Replace all referenced documents on ICS with the one with id in catalog.
    /// </summary>
    private static void ReplaceDocuments(Checksheet ics, IReadOnlyCollection<Document> documents, Guid catalogId)
    {
        // Each reference becomes the first instance with that id, so a document shared by several
        // checksheets is one object. First cannot fail here, as the list is built from these same
        // references.
        var refDocs = ics.Documents.Select(doc => doc.Id)
            .Select(id => documents.First(doc => doc.Id == id)).ToList();

        refDocs.ForEach(doc => doc.WorkpackId = catalogId);

        ics.Documents = refDocs;
    }

    /// <summary>
    ///  Replaces all usages of documents in checksheets with the document that is actually defined in catalog.
    /// </summary>
    protected static void ReplaceDocuments(Catalog catalog)
    {
        // DistinctBy keeps the first document seen for each id.
        var documents = catalog.Checksheets.SelectMany(ics => ics.Documents).DistinctBy(doc => doc.Id).ToList();
        catalog.Checksheets.ForEach(ics => ReplaceDocuments(ics, documents, catalog.Id));
    }

    private static void ReplaceIqs(Catalog catalog, IEnumerable<InspectionQuestion> iqsList)
    {
        catalog.Checksheets.ForEach(ics => ReplaceIqs(ics, iqsList));
    }

    /// <summary>
    /// Replaces all usages of associated devices with the actual associated device.
    /// </summary>
    protected static void ReplaceAssociatedDevices(Catalog catalog)
    {
        // A null or empty device list counts as having no devices.
        if (catalog.Checksheets.All(ics => ics.AssociatedDevices is not { Count: > 0 }))
            return;

        var devices = catalog.Checksheets.SelectMany(ics => ics.AssociatedDevices ?? []).DistinctBy(device => device.Certificate).ToList();

        catalog.Checksheets.ForEach(ics => ReplaceAssociatedDevices(ics, devices, catalog.Id));
    }

    private static void ReplaceAssociatedDevices(Checksheet ics, IReadOnlyCollection<AssociatedDevice> devices, Guid catalogId)
    {
        // Devices are matched by certificate, not by id.
        var refAssociatedDevice = (ics.AssociatedDevices ?? []).Select(device => device.Certificate)
            .Select(certNo => devices.First(device => device.Certificate == certNo)).ToList();

        refAssociatedDevice.ForEach(device => device.CatalogId = catalogId);

        ics.AssociatedDevices = refAssociatedDevice;
    }

    private static void ReplaceIqs(Checksheet ics, IEnumerable<InspectionQuestion> iqsList)
    {
        // Throws if a checksheet has no "iqs" section. Its nested sections may be null.
        ics.Sections.First(section => section.FieldName == "iqs").Sections?.ForEach(section =>
            section.Fields.ForEach(field =>
            {
                // Throws if no question has the field's item number.
                var iqs = iqsList.First(iqs => iqs.ItemNo == field.ItemNo);

                field.InspectionQuestionId = iqs.Id;
            }));
    }

    /// <summary>
    /// Loads the Inspection Questions and saves them to the database.
    /// If a Workpack with the same IqsId already exists the iqs are not reloaded
    /// to avoid unnecessary duplicates.
    /// </summary>
    protected async Task<List<InspectionQuestion>> LoadInspectionQuestionsAsync(string path)
    {
        var json = await File.ReadAllTextAsync(Path.Combine(path, "iqs.json"), CancellationToken.None);
        var inspectionQuestions = JsonSerializer.Deserialize<List<InspectionQuestion>>(json);
        // The whole file is taken as one set, identified by the first question's IqsId. An empty
        // file throws.
        var iqsId = inspectionQuestions.First().IqsId;

        // A set stored before is returned as stored, and the questions read from the file are
        // discarded.
        if (Db.InspectionQuestions.Any(iqs => iqs.IqsId == iqsId))
            return Db.InspectionQuestions.Where(iqs => iqs.IqsId == iqsId).ToList();


        // Prefills are parsed only for a new set, before it is saved.
        inspectionQuestions.ForEach(iqs => { iqs.ParsePrefills(); });

        Db.InspectionQuestions.AddRange(inspectionQuestions);
        await Db.SaveChangesAsync();

        return inspectionQuestions;
    }
}
