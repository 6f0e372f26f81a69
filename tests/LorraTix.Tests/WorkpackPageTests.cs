/*
 * Tests the workpack page by rendering it with bUnit against the service provider built by the
 * app's own startup, so the page gets the app's registrations instead of hand-made fakes. The
 * constructor installs Essentials in a temporary folder, builds the app, routes unresolved
 * services to it, stubs the window-size script and seeds a catalog. The seeded catalog has two
 * checksheets, one linked document, an inspection question and a header JSON file. Each test
 * renders the page inside a cascading DialogService and a Telerik root, waits for the asynchronous
 * load, and drives the UI. It then checks the markup, the InspectionStateService taken from the
 * app's provider, or the database.
 */
using Bunit;
using LorraTix.Host;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Models.UI;
using LorraTix.Pages;
using LorraTix.Services.IO;
using LorraTix.Services.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor.Components;

namespace LorraTix.Tests;

/// <summary>
/// The workpack page rendered with the app's own services, as CreateMauiApp joins them.
/// </summary>
public class WorkpackPageTests : IDisposable
{
    private readonly BunitContext _context = new();
    private readonly MauiApp _app;
    private readonly Guid _catalogId = Guid.NewGuid();

    public WorkpackPageTests()
    {
        // A new temporary subdirectory per test instance keeps each test's files apart, and
        // Install runs before CreateMauiApp builds the app.
        Essentials.Install(Directory.CreateTempSubdirectory("lorratix-page").FullName, new ConsoleInput());
        _app = MauiProgram.CreateMauiApp();
        // Services registered in the bUnit container are resolved before the fallback provider is
        // consulted, so this WindowSizeService comes from the test context.
        _context.Services.AddScoped<LorraTix.Services.UI.WindowSizeService>();
        _context.Services.AddFallbackServiceProvider(_app.Services);
        // Loose mode makes script calls without a setup return defaults instead of failing the
        // render, while getWindowSize from the module returns a fixed 1400 by 900 window.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.JSInterop.SetupModule("./js/getWindowSize.js").Setup<WindowDimensions>("getWindowSize")
            .SetResult(new WindowDimensions { Width = 1400, Height = 900 });
        // Clearing the stored grid state makes the page open its checksheet grid without a saved
        // layout or filter.
        _app.Services.GetRequiredService<InspectionStateService>().ChecksheetGridState = null;
        SeedWorkpack();
    }

    public void Dispose() => _context.Dispose();

    [Fact]
    public void OpenedWorkpack_ListsItsChecksheets_AndANewChecksheetIsCreatedAndListed()
    {
        var page = RenderPage();
        // The page loads its rows asynchronously, so the check is retried for up to ten seconds
        // instead of being read from the first render.
        page.WaitForAssertion(() => Assert.Contains("P-101", page.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("P-102", page.Markup);

        page.Find("[data-tutorial='add-checksheet'] button").Click();
        page.Find("#tagNo").Input("NEW-7");
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Create").Click();

        page.WaitForAssertion(() => Assert.Contains("NEW-7", page.Markup), TimeSpan.FromSeconds(10));
        using var db = NewContext();
        // A fresh context from the factory reads what the page saved rather than anything tracked
        // by the page's own context.
        var created = db.Checksheets.Include(cs => cs.Sections).Single(cs => cs.TagNo == "NEW-7");
        Assert.Equal(_catalogId, created.WorkpackId);
        // The section named iqs is expected because the catalog's IqsId 7 matches the seeded
        // inspection question.
        Assert.Contains(created.Sections!, section => section.FieldName == "iqs");
    }

    [Fact]
    public void DocumentFilter_WrittenByThePage_LimitsTheGridToTheDocumentsChecksheets()
    {
        var page = RenderPage();
        page.WaitForAssertion(() => Assert.Contains("P-102", page.Markup), TimeSpan.FromSeconds(10));

        // Tab index 1 is the documents view, whose grid lists the seeded Loop drawing document.
        page.FindAll("[data-tutorial='view-tabs'] button")[1].Click();
        page.WaitForAssertion(() => Assert.Contains("Loop drawing", page.Markup), TimeSpan.FromSeconds(10));
        // Ticking the only document row selects document 55, which is linked to P-101 alone.
        page.Find("#documents-grid-root tbody input[type=checkbox]").Change(true);
        page.FindAll("[data-tutorial='filter-buttons'] button")[0].Click();
        page.FindAll("[data-tutorial='view-tabs'] button")[0].Click();

        var state = _app.Services.GetRequiredService<InspectionStateService>();
        Assert.True(state.IsDocumentFilterOn);
        // Document ids are strings, so the filter holds "55" rather than a number.
        Assert.Equal(["55"], state.SelectedDocumentIdsForFilter!);
        page.WaitForAssertion(() => Assert.DoesNotContain("P-102", page.Find("#checksheets-grid-root").InnerHtml), TimeSpan.FromSeconds(10));
        Assert.Contains("P-101", page.Find("#checksheets-grid-root").InnerHtml);
    }

    [Fact]
    public void SwitchToTrashcan_ClearsTheSelection_SoTheMenuCannotDeleteARowItDoesNotShow()
    {
        var page = RenderPage();
        page.WaitForAssertion(() => Assert.Contains("P-101", page.Markup), TimeSpan.FromSeconds(10));
        page.Find("#checksheets-grid-root tbody input[type=checkbox]").Change(true);
        page.FindAll("button").Single(b => b.TextContent.EndsWith("Trashcan")).Click();
        // After the switch to Trashcan, the earlier checkbox selection must be gone from the state
        // service and the Delete button disabled.
        page.Find("header button").Click();

        Assert.Null(_app.Services.GetRequiredService<InspectionStateService>().SelectedChecksheetIds);
        page.WaitForAssertion(() => Assert.True(page.FindAll("button").Single(b => b.TextContent.Trim() == "Delete").HasAttribute("disabled")), TimeSpan.FromSeconds(10));
    }

    [Theory]
    [InlineData(1, "#documents-grid-root")]
    [InlineData(2, "#associated-devices-grid-root")]
    public void SelectionOnAnEarlierPage_StaysWithThePage_WhenTheGridLoadsAndTicksTheNextPage(int tab, string grid)
    {
        using (var db = NewContext())
        {
            // With document 55 from the seed, the documents grid holds 56 rows and the devices
            // grid 55, so both span a second page whose info text starts at 51.
            for (var i = 0; i < 55; i++)
            {
                db.Documents.Add(new Document { Id = $"d{i}", WorkpackId = _catalogId, Filename = "d.pdf", Description = "Sheet", NoIssued = $"N-{i:00}" });
                db.AssociatedDevices.Add(new AssociatedDevice { Certificate = $"C-{i:00}", CatalogId = _catalogId });
            }
            db.SaveChanges();
        }
        var state = _app.Services.GetRequiredService<InspectionStateService>();
        // A null selection set counts as zero, so the local function works before anything is
        // ticked.
        int Selected() => tab == 1 ? state.SelectedDocumentIdsForFilter?.Count ?? 0 : state.SelectedAssociatedDeviceKeysForFilter?.Count ?? 0;
        var page = RenderPage();
        page.WaitForAssertion(() => Assert.Contains("P-101", page.Markup), TimeSpan.FromSeconds(10));

        page.FindAll("[data-tutorial='view-tabs'] button")[tab].Click();
        // Change sits inside the retry because the checkbox does not exist until the grid has
        // loaded the tab's rows.
        page.WaitForAssertion(() => page.Find($"{grid} tbody input[type=checkbox]").Change(true), TimeSpan.FromSeconds(10));
        page.FindAll($"{grid} button").Single(b => b.TextContent.Contains("Next")).Click();
        page.WaitForAssertion(() => Assert.StartsWith("51", page.Find($"{grid} .k-pager-info").TextContent), TimeSpan.FromSeconds(10));
        // The row ticked on the first page is still counted after paging to the second page.
        Assert.Equal(1, Selected());
        page.Find($"{grid} tbody input[type=checkbox]").Change(true);
        // Ticking a row on the second page adds to the earlier selection, giving 2 rather than
        // replacing it.
        Assert.Equal(2, Selected());
    }

    [Fact]
    public void AnotherCatalog_InTheSamePage_StartsWithNoSelectedChecksheets()
    {
        var page = RenderPage();
        page.WaitForAssertion(() => Assert.Contains("P-101", page.Markup), TimeSpan.FromSeconds(10));
        page.Find("#checksheets-grid-root tbody input[type=checkbox]").Change(true);
        page.WaitForAssertion(() => Assert.Contains("Show Selected (1)", page.Markup), TimeSpan.FromSeconds(10));

        // Rendering the same component instance with a new CatalogId must reset the selection
        // count from 1 to 0.
        page.FindComponent<WorkpackPage>().Render(p => p.Add(x => x.CatalogId, Guid.NewGuid()));

        page.WaitForAssertion(() => Assert.Contains("Show Selected (0)", page.Markup), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// The page is wrapped in a cascading DialogService and a TelerikRootComponent so its dialogs
    /// and Telerik components can render.
    /// </summary>
    private IRenderedComponent<CascadingValue<DialogService>> RenderPage() =>
        _context.Render<CascadingValue<DialogService>>(p => p
            .Add(c => c.Value, _app.Services.GetRequiredService<DialogService>())
            .AddChildContent<TelerikRootComponent>(root => root
                .AddChildContent<WorkpackPage>(page => page.Add(x => x.CatalogId, _catalogId))));

    private InspectionContext NewContext() =>
        _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();

    private void SeedWorkpack()
    {
        using var db = NewContext();
        // Migrate creates the schema before any rows are added.
        db.Database.Migrate();
        var document = new Document { Id = "55", WorkpackId = _catalogId, Filename = "loop.pdf", Description = "Loop drawing", NoIssued = "LD-1" };
        db.Catalogs.Add(new Catalog
        {
            Id = _catalogId, Name = "Plant", IqsId = 7, MetaData = new Metadata(), AreaPhotos = [],
            Project = new Project { JobNo = "J1", Description = "Unit", Client = "Client" },
            Checksheets =
            [
                new Checksheet { Id = Guid.NewGuid(), TagNo = "P-101", DossierId = 1, Status = ChecksheetStatus.InProgress, Documents = [document], Sections = [] },
                new Checksheet { Id = Guid.NewGuid(), TagNo = "P-102", DossierId = 2, Status = ChecksheetStatus.NotStarted, Sections = [] }
            ]
        });
        // IqsId 7 matches the catalog so this question belongs to its question set.
        db.InspectionQuestions.Add(new InspectionQuestion { Id = Guid.NewGuid(), IqsId = 7, ItemNo = 101, ExGroup = "d", ExGroupLabel = "Flameproof", InspGrade = "D" });
        db.SaveChanges();

        var header = _app.Services.GetRequiredService<IPathService>().GetHeaderPath(_catalogId);
        // WriteAllText does not create folders, so the header path's directory is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(header)!);
        File.WriteAllText(header, """{"sections": [{"item_no": 1, "field_name": "equipment_data", "name": "Equipment", "fields": [{"item_no": 1, "field_name": "tag_no", "name": "Tag No", "input_type": "text"}]}]}""");
    }
}
