/*
 * Tests the camera window, the photos page and the document page with the app's real services and
 * database. The two window tests run CreateMauiApp, a WindowHost and the seeding on a UiDispatcher
 * thread. The test thread drives them through Dispatch and waits on TaskCompletionSources. The
 * page tests call StartApp, Seed and then Render, which makes the app's provider bUnit's fallback.
 * Render wraps each page in a DialogService cascade and a TelerikRootComponent so confirmation
 * dialogs can appear and be clicked. NewContext goes through the app's own context factory, so it
 * only works once _app exists, and the rows the pages write are checked directly.
 */
using System.Reflection;
using Bunit;
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Host;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Messages;
using LorraTix.Messages.Navigation;
using LorraTix.Pages;
using LorraTix.Services.IO;
using LorraTix.Services.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using Telerik.Blazor.Components;

namespace LorraTix.Tests;

/// <summary>
/// Jobs 12-14: the camera window as the host opens it, the photos page and the document page with
/// the app's own services, as CreateMauiApp joins them.
/// </summary>
public class PhotosAndDocumentsTests : IDisposable
{
    /// <summary>
    /// The constructor puts its JS interop in loose mode, so the JS calls made during rendering
    /// return defaults instead of failing.
    /// </summary>
    private readonly BunitContext _context = new();
    private readonly Guid _catalogId = Guid.NewGuid();
    /// <summary>
    /// Shared by Seed and the assertions; Seed sets its Status before adding it to the catalog.
    /// </summary>
    private readonly Checksheet _checksheet;
    /// <summary>
    /// Set by StartApp, or on the UI thread inside the window tests.
    /// </summary>
    private MauiApp _app = null!;

    public PhotosAndDocumentsTests()
    {
        _checksheet = new Checksheet { Id = Guid.NewGuid(), WorkpackId = _catalogId, TagNo = "P-101", DossierId = 7, Sections = [] };
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
    }

    public void Dispose() => _context.Dispose();

    [Theory]
    [InlineData(DisplayRotation.Rotation0, 64, 48)]
    [InlineData(DisplayRotation.Rotation90, 48, 64)]
    public async Task CameraWindow_TakePhotoPressed_SavesThePhotoWithItsRowAndSendsPhotoTaken_AndCloseClosesIt(DisplayRotation rotation, int width, int height)
    {
        // A 64x48 steel-blue PNG; the expected size is 64x48 unrotated and 48x64 at 90 degrees.
        var image = Path.Combine(Directory.CreateTempSubdirectory("lorratix-camera").FullName, "camera.png");
        using (var bitmap = new SKBitmap(64, 48))
        {
            bitmap.Erase(SKColors.SteelBlue);
            File.WriteAllBytes(image, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        // The camera reads its picture from the PNG file this variable points to.
        Environment.SetEnvironmentVariable("LORRATIX_CAMERA_IMAGE", image);
        Essentials.Install(Directory.CreateTempSubdirectory("lorratix-camera").FullName, new ConsoleInput());
        // Replaces DeviceDisplay's current implementation through its non-public static
        // SetCurrent, so the app sees the rotation chosen for this case.
        typeof(DeviceDisplay).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new RotatedDisplay(rotation)]);
        var ui = new UiDispatcher();
        // The dispatcher is made current before the app is created on its thread.
        DispatcherProvider.SetCurrent(ui);
        var closed = new TaskCompletionSource();
        WindowHost host = null!;
        var started = new TaskCompletionSource();
        // The app, its host, the seed and the camera request all run on the dispatcher's thread;
        // the background flag keeps that thread from holding the test process open.
        new Thread(() => ui.Run(() =>
        {
            _app = MauiProgram.CreateMauiApp();
            host = new WindowHost(_app, 5390, () => closed.TrySetResult());
            Seed(ChecksheetStatus.InProgress);
            _app.Services.GetRequiredService<IWindowsManagementService>().StartCamera(_checksheet, "/");
            started.SetResult();
        })) { IsBackground = true }.Start();
        var taken = new TaskCompletionSource<Checksheet>();
        // Registered before any press; the message carries the checksheet the photo was taken for.
        WeakReferenceMessenger.Default.Register<PhotoTakenMessage>(this, (_, m) => taken.TrySetResult(m.Value));

        try
        {
            await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // The page starts its camera once the camera list is loaded; until then a press does nothing.
            for (var i = 0; i < 40 && !taken.Task.IsCompleted; i++)
            {
                // At most 40 presses, 500 ms apart, so the loop gives up after about 20 seconds
                // and the timeout below then fails the test.
                ui.Dispatch(() => host.Press("TakePhotoButton"));
                await Task.WhenAny(taken.Task, Task.Delay(500));
            }
            Assert.Equal(_checksheet.Id, (await taken.Task.WaitAsync(TimeSpan.FromSeconds(5))).Id);

            using var db = NewContext();
            // Exactly one photo row must exist for the checksheet, and it must carry the catalog
            // id.
            var photo = db.Photos.OfType<ChecksheetPhoto>().Single(p => p.ChecksheetId == _checksheet.Id);
            Assert.Equal(_catalogId, photo.WorkpackId);
            var file = _app.Services.GetRequiredService<IPathService>().GetPhotoPath(_catalogId, photo);
            using var saved = SKBitmap.Decode(file);
            Assert.Equal((width, height), (saved.Width, saved.Height));
            // The whole picture fills the photo, turned with the display: no corner is left blank.
            Assert.All(new[] { saved.GetPixel(0, 0), saved.GetPixel(width - 1, 0), saved.GetPixel(0, height - 1), saved.GetPixel(width - 1, height - 1) },
                pixel => Assert.True(Math.Abs(pixel.Blue - SKColors.SteelBlue.Blue) < 16, pixel.ToString()));

            ui.Dispatch(() => host.Press("Close"));
            // Pressing Close must end the host through its close callback within ten seconds.
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Runs on success or failure, so no messenger handler or UI thread is left behind for
            // later tests.
            WeakReferenceMessenger.Default.UnregisterAll(this);
            ui.Quit();
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PhotosWindow_AskedForAgainBeforeItsPageStarts_OrClosedBeforeThat_ShowsTheLatestUrl(bool closedFirst)
    {
        Essentials.Install(Directory.CreateTempSubdirectory("lorratix-windows").FullName, new ConsoleInput());
        StartTests.UseHostWebAssets();
        var ui = new UiDispatcher();
        DispatcherProvider.SetCurrent(ui);
        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        var started = new TaskCompletionSource();
        new Thread(() => ui.Run(() =>
        {
            try
            {
                _app = MauiProgram.CreateMauiApp();
                new WindowHost(_app, 6210, () => { });
                var windows = _app.Services.GetRequiredService<IWindowsManagementService>();
                // First a window for an unrelated sheet; with closedFirst it is closed before the
                // second request, otherwise the second request reaches the window still waiting
                // for its page.
                windows.OpenWindow($"/photos/{_catalogId}/{Guid.NewGuid()}");
                if (closedFirst)
                    Application.Current!.CloseWindow(Application.Current.Windows.Last());
                windows.OpenWindow($"/photos/{_catalogId}/{_checksheet.Id}");
                // The open window's page starts, as its Index does after rendering.
                WeakReferenceMessenger.Default.Send(new WindowStartedMessage(new Pages.Index { Navigation = navigation }));
                started.SetResult();
            }
            catch (Exception e)
            {
                // An exception on the UI thread faults started, so the test reports it instead of
                // timing out.
                started.SetException(e);
            }
        })) { IsBackground = true }.Start();

        try
        {
            await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // The page that starts must navigate to the latest URL asked for, the second sheet's.
            Assert.EndsWith($"/photos/{_catalogId}/{_checksheet.Id}", navigation.Uri);
        }
        finally
        {
            ui.Quit();
        }
    }

    [Fact]
    public void PhotosPage_Delete_RemovesThePhotosRowAndFile()
    {
        StartApp();
        Seed(ChecksheetStatus.InProgress);
        var pathService = _app.Services.GetRequiredService<IPathService>();
        // Two photos for P-101, taken a minute apart; TakenDt orders them.
        var photos = new[] { "a", "b" }.Select((name, i) => new ChecksheetPhoto
        {
            Id = Guid.NewGuid(), WorkpackId = _catalogId, ChecksheetId = _checksheet.Id, Filename = $"{name}.jpg", TakenDt = DateTime.Now.AddMinutes(i)
        }).ToList();
        // A second sheet with one photo, whose row and file must survive the delete.
        var other = new Checksheet { Id = Guid.NewGuid(), WorkpackId = _catalogId, TagNo = "JB-102", DossierId = 8, Sections = [] };
        var otherPhoto = new ChecksheetPhoto { Id = Guid.NewGuid(), WorkpackId = _catalogId, ChecksheetId = other.Id, Filename = "c.jpg", TakenDt = DateTime.Now };
        using (var db = NewContext())
        {
            db.Checksheets.Add(other);
            db.Photos.AddRange([.. photos, otherPhoto]);
            db.SaveChanges();
        }
        // Each photo gets a three-byte file at the app's photo path.
        photos.Append(otherPhoto).ToList().ForEach(photo => File.WriteAllBytes(pathService.GetPhotoPath(_catalogId, photo), [1, 2, 3]));

        // The window opened for JB-102 is sent to P-101: the router sets the page's parameters again.
        var page = Render<PhotosPage>(p => p.Add(x => x.WorkpackId, _catalogId).Add(x => x.ChecksheetId, other.Id));
        // First rendered for JB-102, which shows its one photo; the re-render with P-101's id must
        // reload its two photos and its tag heading.
        page.WaitForAssertion(() => Assert.Single(page.FindAll("img.demo")), TimeSpan.FromSeconds(10));
        page.FindComponent<PhotosPage>().Render(p => p.Add(x => x.ChecksheetId, _checksheet.Id));
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("img.demo").Count), TimeSpan.FromSeconds(10));
        Assert.Equal("P-101", page.Find("h1").TextContent);
        // The trash button deletes the selected photo; the checks below show this is photos[0],
        // the earlier one.
        page.FindAll("button").Single(b => b.InnerHtml.Contains("k-i-trash")).Click();
        ClickOk(page);

        page.WaitForAssertion(() => Assert.Single(page.FindAll("img.demo")), TimeSpan.FromSeconds(10));
        using var check = NewContext();
        // Compared as sorted lists, since the query returns rows in no set order.
        Assert.Equal(new[] { photos[1].Id, otherPhoto.Id }.Order(), check.Photos.Select(photo => photo.Id).ToList().Order());
        Assert.False(File.Exists(pathService.GetPhotoPath(_catalogId, photos[0])));
        Assert.True(File.Exists(pathService.GetPhotoPath(_catalogId, photos[1])));
    }

    [Fact]
    public void PhotosPage_LoadsEveryReadablePhoto_WhileTheFirstIsDeletedBeforeTheNextIsShown()
    {
        StartApp();
        Seed(ChecksheetStatus.InProgress);
        var pathService = _app.Services.GetRequiredService<IPathService>();
        // Six photos a minute apart, for the same sheet.
        var photos = Enumerable.Range(0, 6).Select(i => new ChecksheetPhoto
        {
            Id = Guid.NewGuid(), WorkpackId = _catalogId, ChecksheetId = _checksheet.Id, Filename = $"p{i}.jpg", TakenDt = DateTime.Now.AddMinutes(i)
        }).ToList();
        using (var db = NewContext())
        {
            db.Photos.AddRange(photos);
            db.SaveChanges();
        }
        // The second photo's file is missing.
        photos.Where((_, i) => i != 1).ToList().ForEach(photo => File.WriteAllBytes(pathService.GetPhotoPath(_catalogId, photo), [1, 2, 3]));

        var page = Render<PhotosPage>(p => p.Add(x => x.WorkpackId, _catalogId).Add(x => x.ChecksheetId, _checksheet.Id));
        // The delete happens as soon as the first thumbnail shows, while later photos may still be
        // loading.
        page.WaitForElement("img.demo", TimeSpan.FromSeconds(10));
        page.FindAll("button").Single(b => b.InnerHtml.Contains("k-i-trash")).Click();
        ClickOk(page);

        // Six rows less one deleted leaves five, and the one without a file gets no thumbnail, so
        // four remain.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll("img.demo").Count), TimeSpan.FromSeconds(10));
        // Thumbnails are data URLs built from the file bytes.
        Assert.StartsWith("data:image/jpg;base64,", page.Find("img.demo").GetAttribute("src"));
        // The missing photo is now the selected one: the viewer shows no image for it.
        Assert.False(page.Find("img.zoomable-image").HasAttribute("src"));
    }

    [Theory]
    [InlineData(ChecksheetStatus.InProgress, true)]
    [InlineData(ChecksheetStatus.Completed, false)]
    public void DocumentPage_ListsTheFilteredDocuments_AndDeletesAnAttachmentOnlyWhileItsChecksheetIsInspected(ChecksheetStatus status, bool deletable)
    {
        StartApp();
        Seed(status);
        // An attachment with an att_ id and type external_doc; its Delete is expected enabled only
        // for an InProgress sheet whose id is in the URL's csId.
        var attachment = new Document { Id = "att_1", WorkpackId = _catalogId, Type = "external_doc", NoIssued = "AT-1", Filename = "scan.pdf" };
        using (var db = NewContext())
        {
            // Id 501 also exists in another catalog; the filter list 501,att_1 must pick this
            // catalog's LD-1 and show neither LD-2 nor XX-9.
            db.Documents.AddRange(attachment,
                new Document { Id = "501", WorkpackId = _catalogId, Type = "Drawing", NoIssued = "LD-1", Filename = "loop.pdf" },
                new Document { Id = "502", WorkpackId = _catalogId, Type = "Drawing", NoIssued = "LD-2", Filename = "loop2.pdf" },
                new Document { Id = "501", WorkpackId = Guid.NewGuid(), Type = "Drawing", NoIssued = "XX-9", Filename = "other.pdf" });
            db.SaveChanges();
        }
        var file = _app.Services.GetRequiredService<IPathService>().GetDocumentPath(_catalogId, attachment);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, "%PDF-1.4"u8.ToArray());

        // The query string carries the documents to page between and the checksheet the window was
        // opened from.
        _context.Services.GetRequiredService<NavigationManager>()
            .NavigateTo($"/document/{_catalogId}/att_1?filters=501,att_1&csId={_checksheet.Id}");
        var page = Render<DocumentPage>(p => p.Add(x => x.WorkpackId, _catalogId).Add(x => x.DocumentId, "att_1"));

        page.WaitForAssertion(() => Assert.Contains("AT-1", page.Find("h1").TextContent), TimeSpan.FromSeconds(10));
        var buttons = page.FindAll("button .tw-truncate").Select(b => b.TextContent.Trim()).ToList();
        Assert.Contains("LD-1", buttons);
        // The toggle between the two documents shows both arrows, and Delete its icon.
        Assert.Equal(2, page.FindAll("button .k-i-arrow-left, button .k-i-arrow-right").Count);
        Assert.DoesNotContain("LD-2", buttons);
        Assert.DoesNotContain("XX-9", buttons);
        // Disabled exactly when the sheet's status does not allow deleting.
        Assert.Equal(!deletable, DeleteButton(page).HasAttribute("disabled"));
        if (!deletable)
            return;

        // The same window sent to the document from the Documents grid (no csId) may not delete it.
        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        // Dropping csId must disable Delete again, and restoring it must enable it, without
        // re-rendering the page.
        navigation.NavigateTo($"/document/{_catalogId}/att_1?filters=501,att_1");
        page.WaitForAssertion(() => Assert.True(DeleteButton(page).HasAttribute("disabled")), TimeSpan.FromSeconds(10));
        navigation.NavigateTo($"/document/{_catalogId}/att_1?filters=501,att_1&csId={_checksheet.Id}");
        page.WaitForAssertion(() => Assert.False(DeleteButton(page).HasAttribute("disabled")), TimeSpan.FromSeconds(10));

        DeleteButton(page).Click();
        ClickOk(page);
        // After the delete the page moves on to the other document in the filter list, LD-1.
        page.WaitForAssertion(() => Assert.Contains("LD-1", page.Find("h1").TextContent), TimeSpan.FromSeconds(10));
        using var check = NewContext();
        Assert.DoesNotContain(check.Documents, d => d.Id == "att_1");
        // Delete removes both the row and the attachment's file.
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void DocumentPage_ADocumentReadSlowlyDoesNotReplaceTheOneChosenMeanwhile()
    {
        StartApp();
        Seed(ChecksheetStatus.InProgress);
        // LD-6's file will be a pipe that delivers its content only when the test releases it.
        var slow = new Document { Id = "601", WorkpackId = _catalogId, Type = "Drawing", NoIssued = "LD-6", Filename = "large.pdf" };
        var image = new Document { Id = "602", WorkpackId = _catalogId, Type = "Drawing", NoIssued = "PH-6", Filename = "photo.png" };
        using (var db = NewContext())
        {
            db.Documents.AddRange(slow, image);
            db.SaveChanges();
        }
        var pathService = _app.Services.GetRequiredService<IPathService>();
        var slowFile = pathService.GetDocumentPath(_catalogId, slow);
        Directory.CreateDirectory(Path.GetDirectoryName(slowFile)!);
        File.WriteAllBytes(pathService.GetDocumentPath(_catalogId, image), [1, 2, 3]);
        // A pipe stands for a large file: its content arrives only when the test writes it.
        System.Diagnostics.Process.Start("mkfifo", slowFile).WaitForExit();
        var written = new ManualResetEventSlim();
        // On a FIFO, opening for write blocks until the page opens the other end for reading; the
        // writer then holds the bytes back until written is set.
        var writer = Task.Run(() =>
        {
            using var pipe = new FileStream(slowFile, FileMode.Open, FileAccess.Write);
            written.Wait();
            pipe.Write("%PDF-1.4"u8);
        });

        _context.Services.GetRequiredService<NavigationManager>().NavigateTo($"/document/{_catalogId}/601?filters=601,602");
        var page = Render<DocumentPage>(p => p.Add(x => x.WorkpackId, _catalogId).Add(x => x.DocumentId, "601"));
        // The click is retried inside WaitForAssertion until the PH-6 button exists; the image
        // document is then shown while LD-6 is still unread.
        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Contains("PH-6")).Click(), TimeSpan.FromSeconds(10));
        page.WaitForElement("img.zoomable-image", TimeSpan.FromSeconds(10));
        var component = page.FindComponent<DocumentPage>();
        // The render count taken before the slow read is released, so the wait below sees the
        // render that follows it.
        var renders = component.RenderCount;
        written.Set();
        writer.Wait();

        // After the late read of LD-6 completes and the page renders again, the heading must still
        // show PH-6.
        component.WaitForState(() => component.RenderCount > renders, TimeSpan.FromSeconds(10));
        Assert.Contains("PH-6", page.Find("h1").TextContent);
        // The data URL of the PNG file's three bytes, so the late PDF content did not replace it.
        Assert.Equal("data:image/png;base64,AQID", page.Find("img.zoomable-image").GetAttribute("src"));
    }

    /// <summary>
    /// The delete button has text ending in Delete and a trash icon inside it.
    /// </summary>
    private static AngleSharp.Dom.IElement DeleteButton(IRenderedComponent<CascadingValue<DialogService>> page) =>
        page.FindAll("button").Single(b => b.TextContent.Trim().EndsWith("Delete") && b.QuerySelector(".k-i-trash") is not null);

    /// <summary>Confirms the dialog the page opened (it shows once the page's handler has run).</summary>
    private static void ClickOk(IRenderedComponent<CascadingValue<DialogService>> page) =>
        page.WaitForElement(".k-dialog-actions button", TimeSpan.FromSeconds(10)).Click();

    private void StartApp()
    {
        Essentials.Install(Directory.CreateTempSubdirectory("lorratix-photos").FullName, new ConsoleInput());
        _app = MauiProgram.CreateMauiApp();
        // The app's provider serves every service bUnit does not register itself, so pages get the
        // app's database, paths and dialogs while bUnit keeps its own NavigationManager and JS
        // interop.
        _context.Services.AddFallbackServiceProvider(_app.Services);
    }

    /// <summary>
    /// The DialogService cascade and the Telerik root around the page let its confirmation dialogs
    /// render inside the same markup the tests search.
    /// </summary>
    private IRenderedComponent<CascadingValue<DialogService>> Render<TPage>(Action<ComponentParameterCollectionBuilder<TPage>> parameters)
        where TPage : IComponent =>
        _context.Render<CascadingValue<DialogService>>(p => p
            .Add(c => c.Value, _app.Services.GetRequiredService<DialogService>())
            .AddChildContent<TelerikRootComponent>(root => root.AddChildContent<TPage>(parameters)));

    private InspectionContext NewContext() =>
        _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();

    private void Seed(ChecksheetStatus status)
    {
        using var db = NewContext();
        // Migrates the app's database before the catalog with the single test checksheet is added.
        db.Database.Migrate();
        _checksheet.Status = status;
        db.Catalogs.Add(new Catalog
        {
            Id = _catalogId, Name = "Plant", MetaData = new Metadata(), AreaPhotos = [],
            Project = new Project { JobNo = "J1", Description = "Unit", Client = "Client" },
            Checksheets = [_checksheet]
        });
        db.SaveChanges();
        db.ChangeTracker.Clear();
    }

    /// <summary>
    /// A fixed 1920x1080 landscape display where only the rotation varies; the change event ignores
    /// subscribers because the display never changes.
    /// </summary>
    private sealed class RotatedDisplay(DisplayRotation rotation) : IDeviceDisplay
    {
        public bool KeepScreenOn { get; set; }
        public DisplayInfo MainDisplayInfo { get; } = new(1920, 1080, 1, DisplayOrientation.Landscape, rotation);
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }
}
