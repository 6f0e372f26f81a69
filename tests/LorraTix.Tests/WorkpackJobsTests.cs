/*
 * Exercises the workpack jobs the list offers (backup, merge, remove, transfer and upload) along
 * with the completion chart, the catalog loader and the signed URL checks, mostly by rendering the
 * real components with bUnit over one shared app. AppFixture builds that app once for the test
 * class on a fresh folder, sends saved files to its saved subfolder through LORRATIX_SAVE_DIR and
 * migrates the database. Every test imports TestWorkpack packages under names of its own, so tests
 * can share the database without finding each other's workpacks. Snapshot turns a loaded workpack
 * into text without database keys, so a copy brought back from a file can be compared with its
 * original.
 */
using Bunit;
using System.Globalization;
using System.Net;
using System.Text;
using LorraTix.Components;
using LorraTix.Components.Workpacks;
using LorraTix.Host;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.IO;
using LorraTix.Models.DateTimes;
using LorraTix.Utilities.IO;
using LorraTix.Pages;
using LorraTix.Services.Navigation;
using LorraTix.Services.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Telerik.Blazor.Components;

namespace LorraTix.Tests;

/// <summary>The app's services as CreateMauiApp builds them, on a fresh data folder.</summary>
public sealed class AppFixture
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("lorratix-jobs").FullName;
    public string SaveFolder => Path.Combine(Folder, "saved");
    public MauiApp App { get; }

    public AppFixture()
    {
        // Set before the app is built; backup and transfer files are then looked for in
        // SaveFolder.
        Environment.SetEnvironmentVariable("LORRATIX_SAVE_DIR", SaveFolder);
        Essentials.Install(Folder, new ConsoleInput());
        App = MauiProgram.CreateMauiApp();
        using var scope = App.Services.CreateScope();
        // Migrated once, through a scoped context that is disposed right after.
        scope.ServiceProvider.GetRequiredService<InspectionContext>().Database.Migrate();
    }

    /// <summary>Imports a package as the workpack list does.</summary>
    public async Task<Guid> ImportAsync(string file)
    {
        var id = Guid.NewGuid();
        var destPath = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", id.ToString());
        await WorkpackFileService.ExtractAsync(file, destPath);
        using var scope = App.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<LoadWorkpackServiceResolver>().Resolve(destPath)
            .LoadAsync(id, Path.GetFileNameWithoutExtension(file), destPath);
        return id;
    }

    /// <summary>
    /// A new context on each call; the caller disposes it.
    /// </summary>
    public InspectionContext Db() => App.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();

    public BunitContext Ui()
    {
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // JS calls are answered loosely, and services the bUnit context lacks come from the shared
        // app.
        ui.Services.AddFallbackServiceProvider(App.Services);
        return ui;
    }

    public string Package(string name, params TestWorkpack.Sheet[] sheets) =>
        TestWorkpack.Write(Path.Combine(Folder, name), sheets);
}

/// <summary>
/// IClassFixture gives every test in this class the same AppFixture instance, and with it one
/// database and one save folder.
/// </summary>
public class WorkpackJobsTests(AppFixture app) : IClassFixture<AppFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Backup_SavesAnIwbThatImportsAsTheSameWorkpack()
    {
        var id = await app.ImportAsync(app.Package("Plant.iwp", new(1001, "Completed"), new(1002, "In Progress", "Zone 2")));
        using var ui = app.Ui();
        // The Telerik root component wraps the menu because the Telerik components inside it need
        // it.
        var menu = ui.Render<TelerikRootComponent>(root => root.AddChildContent<IndexMenu>(p => p.Add(m => m.SelectedCatalogId, id)));

        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Backup").Click();
        menu.WaitForAssertion(() => Assert.Contains("Backup created at", menu.Markup), Wait);

        // Single fails if more than one backup of Plant exists in the shared save folder.
        var backup = Assert.Single(Directory.GetFiles(app.SaveFolder, "backup_Plant_*.iwb"));
        // Stamped on the 24-hour clock to the second, so a morning and an afternoon backup differ.
        var stamp = Path.GetFileNameWithoutExtension(backup)["backup_Plant_".Length..];
        Assert.InRange(DateTime.Now - DateTime.ParseExact(stamp, DateTimeFormats.WorkpackTimestamp, CultureInfo.InvariantCulture), TimeSpan.Zero, TimeSpan.FromMinutes(5));
        // The backup is imported like any package, and its snapshot must equal the original's.
        var restoredId = await app.ImportAsync(backup);
        var original = await Snapshot(id);
        Assert.Equal(original, await Snapshot(restoredId));
        // The ADHD name and the device certificate in the snapshot show that defects and devices
        // came through the backup.
        Assert.Contains("Dent", original);
        Assert.Contains("PTB 01 ATEX 1001", original);
    }

    [Fact]
    public async Task Merge_OfTwoCopiesWithAChangedChecksheet_GivesTheResolvedWorkpack()
    {
        var first = await app.ImportAsync(app.Package("Deck A.iwp", new(2001, "Completed"), new(2002, "Completed")));
        // The two copies differ only in the area of 2002, which shows up as a conflict grouped
        // under JB-2002.
        await app.ImportAsync(app.Package("Deck B.iwp", new(2001, "Completed"), new(2002, "Completed", "Zone 2")));
        using var ui = app.Ui();
        var page = OpenMergePage(ui, first, "Deck B");
        Assert.Contains("GroupKey: JB-2002", page.Markup);
        // Keeping both turns one side into a blank checksheet, which gets dossier 0 in the result.
        Resolve(page, "Zone 2", "Keep both and make this blank checksheet", 1);
        Resolve(page, "JB-2001", "Use This and Remove Checksheet 2", 0);
        page.Find("input").Input("Deck merged");
        page.FindAll("button").Single(b => b.TextContent.Trim().EndsWith("Merge")).Click();
        page.WaitForAssertion(() => Assert.Contains("Workpacks merged successfully!", page.Markup), Wait);

        using var db = app.Db();
        var merged = await db.Catalogs.SingleAsync(c => c.Name == "Deck merged");
        var snapshot = await Snapshot(merged.Id);
        // The snapshot has one line per checksheet followed by one line per ADHD entry.
        Assert.Equal(3, snapshot.Split('\n').Length);
        // The 2001 sheet keeps its photo, document 900 and device through the merge.
        Assert.Contains("2001 Completed Zone 1 front.jpg 900loop.pdf PTB 01 ATEX 1001", snapshot);
        // Lines are ordered by dossier, so the blank sheet with dossier 0 comes first.
        Assert.StartsWith("0 Completed Zone 2", snapshot);
        Assert.Equal(1, await db.AssociatedDevices.CountAsync(d => d.CatalogId == merged.Id));
        var folder = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", merged.Id.ToString());
        Assert.True(File.Exists(Path.Combine(folder, "photos", "front.jpg")) && File.Exists(Path.Combine(folder, "other_doc", "loop.pdf")));
        // The merged folder gets an adhd.json that still carries the 2001 defect.
        Assert.Contains("\"dossier_id\":\"2001\"", await File.ReadAllTextAsync(Path.Combine(folder, "adhd.json")));
    }

    [Fact]
    public async Task MergeSelector_ReopenedForAnotherWorkpack_HasNoRowSelected_AndAFailedCompareIsShown()
    {
        var first = await app.ImportAsync(app.Package("Hull A.iwp", new TestWorkpack.Sheet(6001, "Completed")));
        var second = await app.ImportAsync(app.Package("Hull B.iwp", new TestWorkpack.Sheet(6001, "Completed")));
        using var ui = app.Ui();
        var menu = ui.Render<TelerikRootComponent>(root => root.AddChildContent<IndexMenu>(p => p.Add(m => m.SelectedCatalogId, first)));
        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Merge").Click();
        menu.WaitForAssertion(() => menu.FindAll("td").Single(td => td.TextContent == "Hull B").Click(), Wait);
        // Cancelled after a row was picked, so the next test step can check the selection is
        // cleared.
        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Cancel").Click();

        // Re-rendered for the other workpack; the reopened selector must have no row selected, so
        // Start merge stays disabled.
        menu.FindComponent<IndexMenu>().Render(p => p.Add(m => m.SelectedCatalogId, second));
        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Merge").Click();
        menu.WaitForAssertion(() => Assert.Contains(menu.FindAll("td"), td => td.TextContent == "Hull A"), Wait);
        Assert.True(menu.FindAll("button").Single(b => b.TextContent.Trim() == "Start merge").HasAttribute("disabled"));

        // With "{}" written to the file at Paths.BuMapEq(first), comparing the two workpacks fails
        // when Hull A is picked.
        await File.WriteAllTextAsync(Paths.BuMapEq(first), "{}");
        menu.FindAll("td").Single(td => td.TextContent == "Hull A").DoubleClick();
        menu.WaitForAssertion(() => Assert.Contains("Merge failed", menu.Markup), Wait);
        Assert.Empty(menu.FindAll(".k-loader-container"));
    }

    [Fact]
    public async Task CompletionChart_SwitchedWhileTheFirstWorkpackLoads_ShowsOnlyTheSecond()
    {
        var first = await app.ImportAsync(app.Package("Quay A.iwp", new(7001, "Completed"), new(7002, "Not Started"), new(7003, "In Progress")));
        var second = await app.ImportAsync(app.Package("Quay B.iwp", new TestWorkpack.Sheet(7101, "Completed")));
        // Every load of the chart waits at a gate the test opens by hand.
        var factory = new GatedFactory(app.App.Services.GetRequiredService<IDbContextFactory<InspectionContext>>());
        using var ui = app.Ui();
        // Registered in the bUnit context, so it takes the place of the app's factory, which is
        // only a fallback.
        ui.Services.AddSingleton<IDbContextFactory<InspectionContext>>(factory);
        var chart = ui.Render<CompletionStatusComponent>(p => p.Add(c => c.CatalogId, first));
        // The first render's load waits at gate 0 and the second render's load at gate 1.
        chart.Render(p => p.Add(c => c.CatalogId, second));

        // The second load is released first, so the load for the first workpack finishes last; the
        // chart must still show the second workpack's single sheet.
        factory.Gates[1].SetResult();
        factory.Gates[0].SetResult();

        chart.WaitForAssertion(() => Assert.Equal(3, chart.FindAll(".k-chart-legend li").Count), Wait);
        Assert.Contains("Total Checksheets 1", chart.Markup);
    }

    [Fact]
    public async Task Merge_WithoutConflicts_AsksForAName_AndAFailedMergeClearsTheLoader()
    {
        // Different dossiers in the two packages, so the merge finds no conflict.
        var first = await app.ImportAsync(app.Package("Berth A.iwp", new TestWorkpack.Sheet(6001, "Completed")));
        await app.ImportAsync(app.Package("Berth B.iwp", new TestWorkpack.Sheet(6002, "Completed")));
        // Without its IQS file the first workpack cannot be merged.
        File.Delete(Path.Combine(FileSystem.AppDataDirectory, "Workpacks", first.ToString(), "iqs.json"));
        using var ui = app.Ui();
        var page = OpenMergePage(ui, first, "Berth B");
        page.WaitForAssertion(() => Assert.Contains("No conflicts, enter a name", page.Markup), Wait);
        // Confirming the name starts the merge, which then fails for lack of the IQS file.
        page.FindAll(".k-dialog-actions button").Single(b => b.TextContent.Trim() == "OK").Click();
        page.WaitForAssertion(() => Assert.Contains("An error occurred during merging", page.Markup), Wait);
        page.FindAll(".k-dialog-actions button").Single(b => b.TextContent.Trim() == "OK").Click();

        // Closing the error dialog must also remove the loader.
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".k-loader-container")), Wait);
    }

    [Fact]
    public async Task SelectAndRemove_ShowTheProjectAndChart_ThenDeleteTheRowsAndFolder()
    {
        var id = await app.ImportAsync(app.Package("Yard.iwp", new(3001, "Completed"), new(3002, "Not Started")));
        using var ui = app.Ui();
        var index = ui.Render<TelerikRootComponent>(root => root.AddChildContent<Pages.Index>());
        // The list starts by importing and selecting the example workpack.
        index.WaitForState(() => index.FindComponent<Pages.Index>().Instance.SelectedCatalog.Name == "Example Workpack (Tutorial)", Wait);
        // Selecting the row loads its project fields and its chart.
        index.FindAll("td").Single(td => td.TextContent == "Yard").Click();
        index.WaitForAssertion(() => Assert.Contains("Total Checksheets 2", index.Markup), Wait);
        // The client field shows the client from the package's project.
        Assert.Equal("Northsea Ltd", index.Find("#client").GetAttribute("value"));

        // The minus button asks to remove the selected workpack; OK confirms.
        index.Find("button:has(.k-i-minus)").Click();
        index.FindAll("button").Single(b => b.TextContent.Trim() == "OK").Click();
        index.WaitForAssertion(() => Assert.Contains("Yard removed", index.Markup), Wait);

        using var db = app.Db();
        // Removal deletes the checksheets, documents and devices of the workpack as well as its
        // folder.
        Assert.False(await db.Checksheets.AnyAsync(cs => cs.WorkpackId == id));
        Assert.False(await db.Documents.AnyAsync(d => d.WorkpackId == id) || await db.AssociatedDevices.AnyAsync(d => d.CatalogId == id));
        Assert.False(Directory.Exists(Path.Combine(FileSystem.AppDataDirectory, "Workpacks", id.ToString())));
    }

    [Fact]
    public async Task Transfer_SavesAnIwtOfTheSelectedSheets_MarksThemTransferred_AndTheFileImports()
    {
        var id = await app.ImportAsync(app.Package("Pier.iwp", new(4001, "Completed"), new(4002, "Completed"), new(4003, "Completed")));
        using var db = app.Db();
        // Sheets 4001 and 4002 are selected; 4003 is left out and must not appear in the transfer
        // file.
        var selected = await db.Checksheets.AsNoTracking().Where(cs => cs.WorkpackId == id && cs.DossierId != 4003).ToListAsync();
        using var ui = app.Ui();
        var button = ui.Render<TelerikRootComponent>(root => root.AddChildContent<TransferWorkpackButton>(p => p
            .Add(b => b.CatalogId, id).Add(b => b.SelectedChecksheets, selected).Add(b => b.Enabled, true)
            .AddChildContent("Transfer")));

        button.FindAll("button").Single(b => b.TextContent.Trim() == "Transfer").Click();
        // WaitForAssertion retries the click until the dialog's button has rendered.
        button.WaitForAssertion(() => button.FindAll("button").Single(b => b.TextContent.Contains("Create .iwpt File")).Click(), Wait);
        button.WaitForAssertion(() => Assert.Contains("Workpack transferred", button.Markup), Wait);
        button.FindAll("button").Single(b => b.TextContent.Trim() == "OK").Click();

        // Count runs a new query on each retry, so it sees the flag once the button has saved it.
        button.WaitForAssertion(() => Assert.Equal(2, db.Checksheets.Count(cs => cs.WorkpackId == id && cs.IsTransferred)), Wait);
        var imported = await app.ImportAsync(Assert.Single(Directory.GetFiles(app.SaveFolder, "transfer_Pier_*.iwt")));
        var snapshot = await Snapshot(imported);
        // In the transferred copy the document's id reads 0, where the original had 900.
        Assert.StartsWith("4001 Completed Zone 1 front.jpg 0loop.pdf PTB 01 ATEX 1001", snapshot);
        Assert.Contains("\n4002 Completed", snapshot);
        Assert.DoesNotContain("4003", snapshot);
    }

    [Fact]
    public async Task CatalogLoader_LoadsTheQuestionOfAFieldDirectlyInASection()
    {
        var id = await app.ImportAsync(app.Package("Loader.iwp", new TestWorkpack.Sheet(6001, "Completed")));
        var loader = app.App.Services.GetRequiredService<WorkpackCatalogLoader>();
        var sections = (await loader.LoadCatalogAsync(id))!.Checksheets.Single().Sections!;
        var item = sections.SelectMany(s => s.Sections!).SelectMany(s => s.Fields).Single();
        var area = sections.SelectMany(s => s.Fields).Single(f => f.FieldName == "area");
        // ExecuteUpdateAsync writes straight to the database: the question link moves from the
        // check item to the area field that sits directly in a section.
        using (var db = app.Db())
        {
            await db.DataFields.Where(f => f.Id == area.Id).ExecuteUpdateAsync(f => f.SetProperty(x => x.InspectionQuestionId, item.InspectionQuestionId));
            await db.DataFields.Where(f => f.Id == item.Id).ExecuteUpdateAsync(f => f.SetProperty(x => x.InspectionQuestionId, (Guid?)null));
        }

        // Loaded again after the change, so the loader must now fetch the question for a field
        // that is not in a subsection.
        var loaded = (await loader.LoadCatalogAsync(id))!.Checksheets.Single().Sections!.SelectMany(s => s.Fields).Single(f => f.FieldName == "area");

        Assert.Equal(101, loaded.InspectionQuestion?.ItemNo);
    }

    [Theory]
    [InlineData(200, "", null)]
    [InlineData(403, "<Error><Code>AccessDenied</Code>storage.objects.delete</Error>", "This QR code has already been used. Please generate a new QR code and try again.")]
    public async Task Upload_PutsTheTransferToTheEndpointWithProgress(int status, string reply, string? error)
    {
        var id = await app.ImportAsync(app.Package($"Upload{status}.iwp", new TestWorkpack.Sheet(5001, "Completed")));
        using var db = app.Db();
        var transfer = app.App.Services.GetRequiredService<WorkpackTransferService>();
        // The transfer file stream; its length is kept to compare with the bytes the server
        // receives.
        await using var stream = await transfer.TransferAsync(id, db.Checksheets.Where(cs => cs.WorkpackId == id).ToList());
        var length = stream.Length;
        using var listener = new HttpListener();
        // An HttpListener prefix must end with "/", so the upload URL extends the prefix.
        var endpoint = $"http://127.0.0.1:{FreePort()}/upload/";
        listener.Prefixes.Add(endpoint);
        listener.Start();
        // The server task reads the whole body, answers with the case's status and text, and
        // returns the method and the byte count.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            context.Response.Close();
            return (context.Request.HttpMethod, body.Length);
        });
        var reports = new List<double>();
        var done = new TaskCompletionSource();

        // Progress<double> posts its callbacks to the thread pool here, so reports is locked, and
        // a report of 100 completes done.
        var result = await transfer.UploadToEndpointAsync(endpoint + "pack.iwt?X-Goog-Signature=1", stream, new Progress<double>(p =>
        {
            lock (reports) reports.Add(p);
            if (p >= 100) done.TrySetResult();
        }));

        // A 200 reply is a success without an error; the 403 AccessDenied reply gives the message
        // that the QR code was already used.
        Assert.Equal((status == 200, error), (result.Success, result.ErrorMessage));
        Assert.Equal(("PUT", length), await received);
        // Progress callbacks can still arrive after the upload returns, so the test waits for the
        // 100 report.
        await done.Task.WaitAsync(Wait);
        Assert.Equal(0, reports.Min());
    }

    [Theory]
    [InlineData("https://storage.googleapis.com/workpacks/pack.iwp?X-Goog-Credential=service-runner%40sample-project-000000.iam.gserviceaccount.com%2F20240501%2Fauto%2Fstorage%2Fgoog4_request&X-Goog-Date={0}&X-Goog-Expires=900", 0, true, true)]
    [InlineData("https://storage.googleapis.com/workpacks/pack.iwp?X-Goog-Credential=service-runner%40sample-project-000000.iam.gserviceaccount.com%2F20240501%2Fauto%2Fstorage%2Fgoog4_request&X-Goog-Date={0}&X-Goog-Expires=900", 60, false, false)]
    [InlineData("https://storage.googleapis.com/sample-distribution-bucket/example.iwp", 0, true, false)]
    [InlineData("https://files.example.com/workpacks/pack.iwp?X-Goog-Credential=service-runner%40sample-project-000000.iam.gserviceaccount.com%2F20240501%2Fauto%2Fstorage%2Fgoog4_request&X-Goog-Date={0}&X-Goog-Expires=900", 0, false, false)]
    public void TagBrowserUriValidator_AcceptsSignedUnexpiredAndTestBucketUrls(string url, int minutesAgo, bool download, bool upload)
    {
        // {0} is filled with the X-Goog-Date for now minus minutesAgo; X-Goog-Expires=900 is 15
        // minutes, so the URL dated 60 minutes ago has expired.
        var signed = string.Format(url, DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyyMMdd'T'HHmmss'Z'"));

        // Cases: a fresh signed URL passes both checks, an expired one neither, the unsigned
        // bucket URL only the download check, and a signed URL on another host neither.
        Assert.Equal((download, upload), (TagBrowserUriValidator.ValidateUrlForWorkpackDownload(signed), TagBrowserUriValidator.ValidateUrl(signed)));
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port; the listener is disposed right away,
        // leaving that port free for the HttpListener.
        using var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    /// <summary>Hands out each context only once the test has opened that call's gate.</summary>
    private sealed class GatedFactory(IDbContextFactory<InspectionContext> inner) : IDbContextFactory<InspectionContext>
    {
        /// <summary>
        /// One gate per async call, in call order.
        /// </summary>
        public List<TaskCompletionSource> Gates { get; } = [];

        /// <summary>
        /// The synchronous path is not gated.
        /// </summary>
        public InspectionContext CreateDbContext() => inner.CreateDbContext();

        public async Task<InspectionContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
        {
            var gate = new TaskCompletionSource();
            Gates.Add(gate);
            // Blocks until the test calls SetResult on this gate.
            await gate.Task;
            return inner.CreateDbContext();
        }
    }

    /// <summary>Picks the partner in the menu's merge selector and renders the merge page it leads to.</summary>
    private static IRenderedComponent<TelerikRootComponent> OpenMergePage(BunitContext ui, Guid first, string partner)
    {
        var menu = ui.Render<TelerikRootComponent>(root => root.AddChildContent<IndexMenu>(p => p.Add(m => m.SelectedCatalogId, first)));
        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Merge").Click();
        menu.WaitForAssertion(() => menu.FindAll("td").Single(td => td.TextContent == partner).DoubleClick(), Wait);
        menu.WaitForAssertion(() => Assert.EndsWith("/merge", ui.Services.GetRequiredService<NavigationManager>().Uri), Wait);
        return ui.Render<TelerikRootComponent>(root => root.AddChildContent<MergeWorkpackPage>());
    }

    /// <summary>Opens a conflict from its row and presses a button of one side.</summary>
    private static void Resolve(IRenderedComponent<TelerikRootComponent> page, string cell, string button, int side)
    {
        // The first cell with this text is double-clicked to open its conflict; ElementAt(side)
        // then picks among the buttons that share the label.
        page.FindAll("td").First(td => td.TextContent == cell).DoubleClick();
        page.WaitForAssertion(() => page.FindAll("button").Where(b => b.TextContent.Trim() == button).ElementAt(side).Click(), Wait);
    }

    /// <summary>A workpack's content as text, without its database keys.</summary>
    private async Task<string> Snapshot(Guid id)
    {
        // The ! assumes the catalog exists.
        var catalog = (await app.App.Services.GetRequiredService<WorkpackCatalogLoader>().LoadCatalogAsync(id))!;
        // One line per checksheet, ordered by dossier: status, area, photo names, document ids
        // with file names, device certificates and every field as name=value, then one line per
        // ADHD entry.
        return string.Join("\n", catalog.Checksheets.OrderBy(cs => cs.DossierId).Select(cs =>
                $"{cs.DossierId} {cs.Status} {cs.Area} {string.Join(",", cs.Photos!.Select(p => p.Filename))} " +
                $"{string.Join(",", cs.Documents!.Select(d => d.Id + d.Filename))} {string.Join(",", cs.AssociatedDevices!.Select(d => d.Certificate))} " +
                string.Join(",", cs.Sections!.SelectMany(s => s.Fields!.Concat(s.Sections!.SelectMany(sub => sub.Fields!))).Select(f => f.FieldName + "=" + f.Value)))
            .Concat(catalog.Adhd!.Select(a => $"{a.DossierId} {a.Name} {a.AdhdType}")));
    }
}
