using Bunit;
using LorraTix.Components;
using LorraTix.Host;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.IO;
using LorraTix.Pages;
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
        Environment.SetEnvironmentVariable("LORRATIX_SAVE_DIR", SaveFolder);
        Essentials.Install(Folder, new ConsoleInput());
        App = MauiProgram.CreateMauiApp();
        using var scope = App.Services.CreateScope();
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

    public InspectionContext Db() => App.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();

    public BunitContext Ui()
    {
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddFallbackServiceProvider(App.Services);
        return ui;
    }

    public string Package(string name, params TestWorkpack.Sheet[] sheets) =>
        TestWorkpack.Write(Path.Combine(Folder, name), sheets);
}

public class WorkpackJobsTests(AppFixture app) : IClassFixture<AppFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task Backup_SavesAnIwbThatImportsAsTheSameWorkpack()
    {
        var id = await app.ImportAsync(app.Package("Plant.iwp", new(1001, "Completed"), new(1002, "In Progress", "Zone 2")));
        using var ui = app.Ui();
        var menu = ui.Render<TelerikRootComponent>(root => root.AddChildContent<IndexMenu>(p => p.Add(m => m.SelectedCatalogId, id)));

        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Backup").Click();
        menu.WaitForAssertion(() => Assert.Contains("Backup created at", menu.Markup), Wait);

        var backup = Assert.Single(Directory.GetFiles(app.SaveFolder, "backup_Plant_*.iwb"));
        var restoredId = await app.ImportAsync(backup);
        var original = await Snapshot(id);
        Assert.Equal(original, await Snapshot(restoredId));
        Assert.Contains("Dent", original);
        Assert.Contains("PTB 01 ATEX 1001", original);
    }

    [Fact]
    public async Task Merge_OfTwoCopiesWithAChangedChecksheet_GivesTheResolvedWorkpack()
    {
        var first = await app.ImportAsync(app.Package("Deck A.iwp", new(2001, "Completed"), new(2002, "Completed")));
        await app.ImportAsync(app.Package("Deck B.iwp", new(2001, "Completed"), new(2002, "Completed", "Zone 2")));
        using var ui = app.Ui();
        var menu = ui.Render<TelerikRootComponent>(root => root.AddChildContent<IndexMenu>(p => p.Add(m => m.SelectedCatalogId, first)));
        menu.FindAll("button").Single(b => b.TextContent.Trim() == "Merge").Click();
        menu.WaitForAssertion(() => menu.FindAll("td").Single(td => td.TextContent == "Deck B").DoubleClick(), Wait);
        menu.WaitForAssertion(() => Assert.EndsWith("/merge", ui.Services.GetRequiredService<NavigationManager>().Uri), Wait);

        var page = ui.Render<TelerikRootComponent>(root => root.AddChildContent<MergeWorkpackPage>());
        Assert.Contains("GroupKey: JB-2002", page.Markup);
        Resolve(page, "Zone 2", "Keep both and make this blank checksheet", 1);
        Resolve(page, "JB-2001", "Use This and Remove Checksheet 2", 0);
        page.Find("input").Input("Deck merged");
        page.FindAll("button").Single(b => b.TextContent.Trim().EndsWith("Merge")).Click();
        page.WaitForAssertion(() => Assert.Contains("Workpacks merged successfully!", page.Markup), Wait);

        using var db = app.Db();
        var merged = await db.Catalogs.SingleAsync(c => c.Name == "Deck merged");
        var snapshot = await Snapshot(merged.Id);
        Assert.Equal(3, snapshot.Split('\n').Length);
        Assert.Contains("2001 Completed Zone 1 front.jpg 900loop.pdf PTB 01 ATEX 1001", snapshot);
        Assert.StartsWith("0 Completed Zone 2", snapshot);
        Assert.Equal(1, await db.AssociatedDevices.CountAsync(d => d.CatalogId == merged.Id));
        var folder = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", merged.Id.ToString());
        Assert.True(File.Exists(Path.Combine(folder, "photos", "front.jpg")) && File.Exists(Path.Combine(folder, "other_doc", "loop.pdf")));
        Assert.Contains("\"dossier_id\":\"2001\"", await File.ReadAllTextAsync(Path.Combine(folder, "adhd.json")));
    }

    /// <summary>Opens a conflict from its row and presses a button of one side.</summary>
    private static void Resolve(IRenderedComponent<TelerikRootComponent> page, string cell, string button, int side)
    {
        page.FindAll("td").First(td => td.TextContent == cell).DoubleClick();
        page.WaitForAssertion(() => page.FindAll("button").Where(b => b.TextContent.Trim() == button).ElementAt(side).Click(), Wait);
    }

    /// <summary>A workpack's content as text, without its database keys.</summary>
    private async Task<string> Snapshot(Guid id)
    {
        var catalog = (await app.App.Services.GetRequiredService<WorkpackCatalogLoader>().LoadCatalogAsync(id))!;
        return string.Join("\n", catalog.Checksheets.OrderBy(cs => cs.DossierId).Select(cs =>
                $"{cs.DossierId} {cs.Status} {cs.Area} {string.Join(",", cs.Photos!.Select(p => p.Filename))} " +
                $"{string.Join(",", cs.Documents!.Select(d => d.Id + d.Filename))} {string.Join(",", cs.AssociatedDevices!.Select(d => d.Certificate))} " +
                string.Join(",", cs.Sections!.SelectMany(s => s.Fields!.Concat(s.Sections!.SelectMany(sub => sub.Fields!))).Select(f => f.FieldName + "=" + f.Value)))
            .Concat(catalog.Adhd!.Select(a => $"{a.DossierId} {a.Name} {a.AdhdType}")));
    }
}
