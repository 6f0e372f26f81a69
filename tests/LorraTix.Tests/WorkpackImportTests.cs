/*
 * Imports workpack packages through the extract, resolve and load path the workpack list uses,
 * then checks what lands in the database and the workpack folder. Each test builds its own app
 * over a fresh data folder and migrates the database in the constructor; Dispose deletes the
 * folder. Packages come from a copy of the embedded example workpack, from TestWorkpack, or from
 * an older-format folder written here and zipped. The cases cover a new-format package, a
 * converted version 4 package with its one-time warning, the example preload, files handed to the
 * list page from outside, null lists in the catalog JSON and files that are no workpack.
 */
using System.IO.Compression;
using Bunit;
using LorraTix.Host;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.IO;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Services.IO;
using LorraTix.Services.UI;
using LorraTix.Services.Workpack;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Tests;

public class WorkpackImportTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("lorratix-import").FullName;
    private readonly MauiApp _app;

    public WorkpackImportTests()
    {
        // Installed before the app is built, so FileSystem folders point into this test's data
        // folder.
        Essentials.Install(_data, new ConsoleInput());
        _app = MauiProgram.CreateMauiApp();
        // As App does before the first page.
        using var db = NewContext();
        // Creates the schema in the new folder's database before any import writes to it.
        db.Database.Migrate();
    }

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public async Task NewFormatPackage_ImportedAsIndexDoes_StoresTheWorkpackWithItsFiles()
    {
        // The copy's file name without extension becomes the catalog name, hence "Plant" below.
        var id = await ImportAsync(await CopyOfTheExampleAsync("Plant.iwp"));

        using var db = NewContext();
        var catalog = Load(db, id);
        Assert.Equal(("Plant", 6, 9001, "EX-0001"), (catalog.Name, catalog.Version, catalog.IqsId, catalog.Project.JobNo));
        Assert.Equal(["1001 D NotStarted", "1002 C InProgress", "1003 V Completed", "1004 D NotStarted"],
            catalog.Checksheets.OrderBy(c => c.DossierId).Select(c => $"{c.DossierId} {c.Grade} {c.Status}"));
        Assert.Equal("LS-104/A", catalog.Checksheets.Single(c => c.DossierId == 1004).DisplayedTagNo);
        foreach (var sheet in catalog.Checksheets)
        {
            // Ordered by ItemNo, so the two sections named equipment_data show up twice in a row.
            Assert.Equal(["equipment_data", "equipment_data", "assoc_eq", "iqs", "additional", "sign_off"], sheet.Sections!.OrderBy(s => s.ItemNo).Select(s => s.FieldName));
            var checkItems = sheet.Sections!.Single(s => s.FieldName == "iqs").Sections!.SelectMany(s => s.Fields!).ToList();
            Assert.Equal(11, checkItems.Count);
            // Each check item must be linked to the question with its own item number.
            Assert.All(checkItems, item => Assert.Equal(item.ItemNo, item.InspectionQuestion!.ItemNo));
        }
        Assert.Equal(["101 certificate.png", "102 loop-diagram.pdf"], db.Documents.Where(d => d.WorkpackId == id).OrderBy(d => d.Id).Select(d => d.Id + " " + d.Filename));
        Assert.Equal(2, db.AssociatedDevices.Count(d => d.CatalogId == id));
        Assert.Equal("JB-102", db.Photos.OfType<ChecksheetPhoto>().Include(p => p.Checksheet).Single(p => p.WorkpackId == id).Checksheet!.TagNo);
        var defect = Assert.IsType<Defect>(db.AdhdDetails.Single(a => a.CatalogId == id));
        // DossierId and ItemNo are kept as strings.
        Assert.Equal(("1002", "21"), (defect.DossierId, defect.ItemNo));
        // The extracted files stay in Workpacks/{id} under the app data folder.
        var folder = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", id.ToString());
        Assert.All(["header.json", "iqs.json", "other_doc/certificate.png", "other_doc/loop-diagram.pdf"],
            path => Assert.True(File.Exists(Path.Combine(folder, path)), path));
    }

    [Fact]
    public async Task V4Package_ImportedAsIndexDoes_IsConvertedFromItsPdfForms_AndWarnsOfDevicesWithoutCertificate()
    {
        var source = Directory.CreateDirectory(Path.Combine(_data, "v4")).FullName;
        // An older-format catalog: the iwp version is "4", and each sheet names a PDF form instead
        // of carrying sections.
        Write(source, "iwp_catalog.json", """
            {"name": "Old", "iwp": {"created_by": "v4", "version": "4"},
             "proj": {"project_id": 2, "project_name": "Old Plant", "project_job_no": "OP-4", "description": "", "client": "Old Client"},
             "area_photos": [],
             "ics": [{"dossier_id": 2001, "grade": "CS", "status": "Not Started", "filename": "2001.pdf", "tag_no": "M-201",
                      "created_at": "2023-03-01T08:00:00",
                      "photos": [{"id": "0b7e1f3c-5d2a-4c61-8a90-000000002001", "filename": "2001_1.jpg", "taken_dt": "2023-03-02T09:00:00"}],
                      "documents": {"0": {"document_id": "301", "doc_type": "cert", "file": "cert.pdf"}}}]}
            """);
        Write(source, "iqs.json", """
            [{"iqs_id": 9002, "item_no": 1, "inspection": "Enclosure undamaged", "insp_grade": "DCV", "ex_group": "", "ex_group_label": "", "prot_d": 1},
             {"iqs_id": 9002, "item_no": 10, "inspection": "Flamepath clean", "insp_grade": "D", "ex_group": "d", "ex_group_label": "Flameproof", "prot_d": 1}]
            """);
        // adhd.json groups entries by kind and then by dossier id; user_defect is stored as
        // UserDefect and defect as SystemDefect, as asserted below.
        Write(source, "adhd.json", """
            {"user_defect": {"2001": [{"defects_id": 601, "dossier_id": "2001", "priority": "1", "actioned_dt": "", "item_no": "", "action_type": "", "name": "Guard missing", "status": "Open"}]},
             "defect": {"2001": [{"defects_id": 602, "dossier_id": "2001", "priority": "2", "actioned_dt": "", "item_no": "10", "action_type": "", "name": "Flamepath corroded", "status": "Open"}]},
             "action": {}}
            """);
        // The second device has only a blank certificate; the stored sheet keeps one device,
        // matched by certificate, with its model from the PDF form and its manufacturer from this
        // file.
        Write(source, "assoc_eq.json", """[{"certificate": "PTB 03 ATEX 1234", "manufacturer": "Boxes Ltd"}, {"certificate": " ", "model": "no certificate"}]""");
        Write(source, "other_doc/cert.pdf", "%PDF-1.4");
        Write(source, "photos/2001_1.jpg", "jpeg");
        const string transport = """
            {"equipment_data": {"tag_no": {"label": "Tag No", "org": "M-201"}, "exr_prot": {"label": "Ex", "org": "Ex db IIB T4"}},
             "sign_off": {"inspector": {"label": "Inspector"}},
             "associated_devices": [{"certificate": "PTB 03 ATEX 1234", "model": "TB-1"}]}
            """;
        // The sheet's data lives in the PDF form field cs_transport; the blank checksheet form
        // gets the same content.
        OldChecksheetConverterTests.WritePdfForm(Path.Combine(source, "ics", "2001.pdf"), "cs_transport", transport);
        OldChecksheetConverterTests.WritePdfForm(Path.Combine(source, "blank_cs", "cs.pdf"), "cs_transport", transport);
        var file = Path.Combine(_data, "Old Plant.iwp");
        // Zips the folder with paths relative to it, giving the package layout the loader expects.
        ZipFile.CreateFromDirectory(source, file);

        var id = await ImportAsync(file);

        using var db = NewContext();
        var catalog = Load(db, id);
        // Conversion brings the version to 6 and takes the IQS id from iqs.json.
        Assert.Equal(("Old Plant", 6, 9002), (catalog.Name, catalog.Version, catalog.IqsId));
        var sheet = Assert.Single(catalog.Checksheets);
        Assert.Equal("X", sheet.Grade);
        Assert.Equal(["d"], sheet.ProtectionType);
        // The converted sheet also gets a custom_fields section, unlike a new-format package.
        Assert.Equal(["equipment_data", "equipment_data", "custom_fields", "assoc_eq", "iqs", "additional", "sign_off"], sheet.Sections!.OrderBy(s => s.ItemNo).Select(s => s.FieldName));
        Assert.Equal("M-201", sheet.Sections!.SelectMany(s => s.Fields!).Single(f => f.FieldName == "tag_no").InitialValue);
        Assert.Equal([1, 10], sheet.Sections!.Single(s => s.FieldName == "iqs").Sections!.SelectMany(s => s.Fields!).Select(f => f.InspectionQuestion!.ItemNo).Order());
        Assert.Equal("cert.pdf", Assert.Single(sheet.Documents!).Filename);
        Assert.Equal(("PTB 03 ATEX 1234", "TB-1", "Boxes Ltd"), (Assert.Single(sheet.AssociatedDevices!).Certificate, sheet.AssociatedDevices![0].Model, sheet.AssociatedDevices[0].Manufacturer));
        Assert.Single(db.AssociatedDevices.Where(d => d.CatalogId == id));
        Assert.Equal(id, Assert.Single(sheet.Photos!).WorkpackId);
        Assert.Equal(["601 UserDefect", "602 SystemDefect"], db.AdhdDetails.Where(a => a.CatalogId == id).OrderBy(a => a.DefectsId).Select(a => a.DefectsId + " " + a.AdhdType));
        Assert.True(File.Exists(Path.Combine(FileSystem.AppDataDirectory, "Workpacks", id.ToString(), "header.json")));
        // Read once by Index after the import, which then shows the warning.
        var warnings = _app.Services.GetRequiredService<WorkpackImportWarningService>();
        // The warning can be consumed only once: true the first time, false afterwards.
        Assert.True(warnings.TryConsumeMissingAssociatedDeviceCertificatesWarning());
        Assert.False(warnings.TryConsumeMissingAssociatedDeviceCertificatesWarning());
    }

    [Fact]
    public async Task ExamplePreload_ImportsTheEmbeddedWorkpackOnce()
    {
        var preload = _app.Services.GetRequiredService<ExampleWorkpackPreloadService>();

        // The first call imports and returns true; the second finds the example present and
        // returns false.
        Assert.True(await preload.PreloadExampleWorkpackAsync());
        Assert.False(await preload.PreloadExampleWorkpackAsync());

        using var db = NewContext();
        var example = Assert.Single(db.Catalogs.Include(c => c.Checksheets));
        Assert.Equal(("Example Workpack (Tutorial)", 4), (example.Name, example.Checksheets.Count));
    }

    [Fact]
    public async Task FilesHandedOverByTheOs_AreImportedOnceByTheWorkpackList()
    {
        var activation = _app.Services.GetRequiredService<FileActivationService>();
        // Tours are disabled so no tour starts when the page renders.
        await _app.Services.GetRequiredService<TutorialService>().DisableAllTutorialsAsync();
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services the bUnit context lacks are taken from the real app.
        ui.Services.AddFallbackServiceProvider(_app.Services);

        // Handed over before the list starts, as the host hands over its command line.
        activation.EnqueueFiles([await CopyOfTheExampleAsync("Plant A.iwp")]);
        var list = ui.Render<Pages.Index>();
        // Waits up to 30 seconds for the name to show and the loader to be gone.
        list.WaitForAssertion(() => Assert.True(list.Markup.Contains("Plant A") && !list.Markup.Contains("k-loader-container")), TimeSpan.FromSeconds(30));
        // The list also imports the example workpack when it starts, hence both names.
        Assert.Equal(["Example Workpack (Tutorial)", "Plant A"], CatalogNames());

        // Handed over on the UI thread while the list is open and idle.
        var planB = await CopyOfTheExampleAsync("Plant B.iwp");
        // Queued through the renderer's dispatcher, so the page, already idle, must react to new
        // files.
        await list.InvokeAsync(() => activation.EnqueueFiles([planB]));
        list.WaitForAssertion(() => Assert.True(list.Markup.Contains("Plant B") && !list.Markup.Contains("k-loader-container")), TimeSpan.FromSeconds(30));
        Assert.Equal(["Example Workpack (Tutorial)", "Plant A", "Plant B"], CatalogNames());

        // Nothing is left for the next start of the list to import again.
        Assert.Null(activation.DequeueFiles());
    }

    [Theory]
    [InlineData("\"sections\":[]")]
    [InlineData("\"associated_devices\":[]")]
    public async Task NewFormatPackage_WithNullListsBesideFilledOnes_Imports(string emptyList)
    {
        // Two sheets, of which only the first has devices; each section without subsections
        // serializes "sections":[].
        var file = TestWorkpack.Write(Path.Combine(_data, "Nulls.iwp"), new(1, "Completed"), new(2, "Completed"));
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("iwp_catalog.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open()))
                json = reader.ReadToEnd();
            // The entry is deleted and written anew because the changed text replaces the old
            // content.
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("iwp_catalog.json").Open());
            // Every occurrence of the empty list becomes null, beside the filled lists of the same
            // name.
            writer.Write(json.Replace(emptyList, emptyList.Replace("[]", "null")));
        }

        var id = await ImportAsync(file);

        using var db = NewContext();
        // The second sheet, whose device list was null, loads with no devices, giving an empty
        // string.
        Assert.Equal(["PTB 01 ATEX 1001", ""], Load(db, id).Checksheets.OrderBy(c => c.DossierId).Select(c => string.Join(",", c.AssociatedDevices!.Select(d => d.Certificate))));
    }

    [Theory]
    [InlineData("notes.iwp", typeof(InvalidDataException))]
    [InlineData("no-catalog.iwp", typeof(FileNotFoundException))]
    public async Task PackageThatIsNoWorkpack_FailsTheImport_AndStoresNothing(string name, Type error)
    {
        var file = Path.Combine(_data, name);
        // A text file is no zip, so extraction fails with InvalidDataException; a zip with only
        // iqs.json lacks the catalog and fails with FileNotFoundException.
        if (name == "notes.iwp")
            await File.WriteAllTextAsync(file, "not a zip");
        else
        {
            using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry("iqs.json").Open());
            writer.Write("[]");
        }

        await Assert.ThrowsAsync(error, () => ImportAsync(file));

        using var db = NewContext();
        // The failed import must leave no catalog row.
        Assert.Empty(db.Catalogs);
    }

    /// <summary>What Index does with each picked or handed-over file: extract, choose the loader, load.</summary>
    private async Task<Guid> ImportAsync(string file)
    {
        var id = Guid.NewGuid();
        var destPath = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", id.ToString());
        // Extraction comes first because the resolver chooses the loader from the extracted files.
        await WorkpackFileService.ExtractAsync(file, destPath);
        using var scope = _app.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<LoadWorkpackServiceResolver>().Resolve(destPath);
        // The scope is disposed only after loading, so scoped services stay alive during the load.
        await service.LoadAsync(id, Path.GetFileNameWithoutExtension(file), destPath);
        return id;
    }

    private async Task<string> CopyOfTheExampleAsync(string name)
    {
        var file = Path.Combine(_data, name);
        // The embedded example is written to a new file under the given name, which becomes the
        // catalog name on import.
        await using var example = typeof(MauiProgram).Assembly.GetManifestResourceStream("LorraTix.Assets.Example Workpack.iwp")!;
        await using var target = File.Create(file);
        await example.CopyToAsync(target);
        return file;
    }

    private string[] CatalogNames()
    {
        using var db = NewContext();
        // Sorted so the comparisons above do not depend on insertion order.
        return db.Catalogs.Select(c => c.Name).Order().ToArray();
    }

    /// <summary>
    /// A new context on each call, so every check reads what is saved rather than entities tracked
    /// earlier.
    /// </summary>
    private InspectionContext NewContext() => _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();

    /// <summary>
    /// Loads a catalog with its checksheets, sections one and two levels deep, fields, questions,
    /// documents, devices and photos; AsSplitQuery runs one SQL query per included collection.
    /// Single throws if the id is missing.
    /// </summary>
    private static Catalog Load(InspectionContext db, Guid id) => db.Catalogs
        .Include(c => c.Checksheets).ThenInclude(c => c.Sections!).ThenInclude(s => s.Sections!).ThenInclude(s => s.Fields!).ThenInclude(f => f.InspectionQuestion)
        .Include(c => c.Checksheets).ThenInclude(c => c.Sections!).ThenInclude(s => s.Fields)
        .Include(c => c.Checksheets).ThenInclude(c => c.Documents)
        .Include(c => c.Checksheets).ThenInclude(c => c.AssociatedDevices)
        .Include(c => c.Checksheets).ThenInclude(c => c.Photos)
        .AsSplitQuery().Single(c => c.Id == id);

    private static void Write(string folder, string path, string text)
    {
        // Creates subfolders such as other_doc or ics for paths that contain them.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
        File.WriteAllText(Path.Combine(folder, path), text);
    }
}
