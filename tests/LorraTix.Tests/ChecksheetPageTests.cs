/*
 * Builds the real app through MauiProgram.CreateMauiApp over a fresh temp directory and seeds, per
 * test instance, one catalog with one checksheet (dossier 7, grade D, NotStarted). The seed also
 * holds four inspection questions, three of them on the sheet, and two defects. Each test opens
 * that sheet through ChecksheetStateManager in a single scope. It then changes the sheet through
 * the save, auditor or attachment services, or through components rendered with bUnit. Results are
 * checked by reading the sheet back through a new, untracked context made by the app's context
 * factory.
 */
using Bunit;
using LorraTix.Components.Inspections;
using LorraTix.Data;
using LorraTix.Host;
using LorraTix.Inspection;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Models.UI;
using LorraTix.Services.UI;
using LorraTix.Services.Workpack;
using LorraTix.Utilities.IO;
using LorraTix.Utilities.Workpack;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using Telerik.Blazor.Components;

namespace LorraTix.Tests;

/// <summary>
/// The checksheet page's jobs through its services as CreateMauiApp joins them (one scope stands
/// for the page's circuit), then the rules they rest on.
/// </summary>
public class ChecksheetPageTests : IDisposable
{
    /// <summary>
    /// bUnit renderer; tests that render components point its fallback provider at the app's root
    /// services or at the test scope.
    /// </summary>
    private readonly BunitContext _context = new();
    /// <summary>
    /// Console input that the host's file picker reads; it is started only in the attachment test,
    /// after the picker has asked.
    /// </summary>
    private readonly ConsoleInput _console = new();
    private readonly MauiApp _app;
    /// <summary>
    /// Get resolves from this one scope, so scoped services fetched by separate calls within a test
    /// are the same instances and share the loaded checksheet.
    /// </summary>
    private readonly IServiceScope _scope;
    private readonly Guid _catalogId = Guid.NewGuid();
    private readonly Guid _checksheetId = Guid.NewGuid();

    public ChecksheetPageTests()
    {
        // Gives the host a new temp directory per test, together with the console input.
        Essentials.Install(Directory.CreateTempSubdirectory("lorratix-checksheet").FullName, _console);
        _app = MauiProgram.CreateMauiApp();
        _scope = _app.Services.CreateScope();
        // Seed runs after the app is built because it takes its context factory from the app's
        // services.
        Seed();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _context.Dispose();
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    private Task<Checksheet> OpenAsync() => Get<ChecksheetStateManager>().LoadChecksheetAsync(_checksheetId);

    private Checksheet ReadBack()
    {
        // A context of its own with AsNoTracking, so the assertions see what reached the database
        // rather than the objects the scope's managers still hold.
        using var db = _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();
        return db.Checksheets.IncludeForms().Include(cs => cs.Documents).AsNoTracking().Single(cs => cs.Id == _checksheetId);
    }

    private static IEnumerable<DataField> Fields(Checksheet checksheet) =>
        checksheet.Sections!.SelectMany(s => s.Fields.Concat(s.Sections?.SelectMany(sub => sub.Fields) ?? []));

    [Fact]
    public async Task Job9_FieldEditAndQuestionResult_AreSavedAndReadBack()
    {
        var checksheet = await OpenAsync();
        var tagNo = Fields(checksheet).Single(f => f.FieldName == "tag_no");
        // The field and the sheet's TagNo are both set, and both are asserted after the read-back.
        tagNo.Value = checksheet.TagNo = "T-1A";
        var question = Fields(checksheet).Single(f => f.ItemNo == 101);
        question.Value = "N";
        question.DropdownValue = "Damaged";
        question.Comment = "Cracked cover";

        await Get<ChecksheetSaveManager>().SaveAsync(checksheet);

        var saved = ReadBack();
        Assert.Equal("T-1A", saved.TagNo);
        Assert.Equal("T-1A", Fields(saved).Single(f => f.FieldName == "tag_no").Value);
        var savedQuestion = Fields(saved).Single(f => f.ItemNo == 101);
        Assert.Equal(("N", "Damaged", "Cracked cover"), (savedQuestion.Value, savedQuestion.DropdownValue, savedQuestion.Comment));
    }

    [Fact]
    public async Task Job10_SigningLocksAndStoresTheSignature_UnsigningClearsIt()
    {
        var checksheet = await OpenAsync();
        var auditor = Get<ChecksheetAuditorService>();

        // Signing is expected to lock the sheet, set it to Completed, and put the signature in the
        // inspector field's Value and the name in its Description.
        await auditor.SignChecksheetAsync(checksheet, new Inspector { Name = "Jane", Signature = "data:image/png;base64,AAAA" });
        var signed = ReadBack();
        var inspector = Fields(signed).Single(f => f.FieldName == "inspector");
        Assert.True(signed.IsLocked);
        Assert.Equal(ChecksheetStatus.Completed, signed.Status);
        Assert.Equal(("data:image/png;base64,AAAA", "Jane"), (inspector.Value, inspector.Description));

        // Unsigning the same in-memory sheet returns it to InProgress, not NotStarted, and empties
        // the inspector value.
        await auditor.UnsignChecksheetAsync(checksheet);
        var unsigned = ReadBack();
        Assert.False(unsigned.IsLocked);
        Assert.Equal(ChecksheetStatus.InProgress, unsigned.Status);
        Assert.Equal("", Fields(unsigned).Single(f => f.FieldName == "inspector").Value);
    }

    [Fact]
    public async Task Job10_ResetAfterSigning_KeepsAnAdditionalFieldThatKeepsNoHistoryVisible()
    {
        var checksheet = await OpenAsync();
        // An additional Review item is added after loading and signed along with the sheet. The
        // reset that follows must leave its field visible.
        checksheet.Sections!.Add(new ChecksheetSection { ItemNo = 3, FieldName = "additional_remark", Name = "Remarks", InputType = InputType.AdditionalItem, IsAdditional = true, Sections = [],
            Fields = [new DataField { ItemNo = 1, FieldName = "additional_remark_1", InputType = InputType.Review, Value = "Seen", Editable = true }] });
        var auditor = Get<ChecksheetAuditorService>();
        await auditor.SignChecksheetAsync(checksheet, new Inspector { Name = "Jane", Signature = "data:image/png;base64,AAAA" });

        await auditor.ResetFormAsync(checksheet);

        Assert.False(Fields(ReadBack()).Single(f => f.FieldName == "additional_remark_1").IsHidden);
    }

    [Theory]
    [InlineData("loop drawing.pdf")]
    [InlineData("turned photo.jpg")]
    public async Task Job11_PickedFile_IsStoredUnderTheWorkpackAndLinked(string name)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("lorratix-pick").FullName, name);
        // The PDF is a minimal header, object and trailer. The JPEG carries an EXIF orientation,
        // so the stored copy can be checked for rotation.
        if (name.EndsWith(".pdf"))
            File.WriteAllText(file, "%PDF-1.4\n1 0 obj << >> endobj\ntrailer << >>\n%%EOF\n");
        else
            File.WriteAllBytes(file, TransverseJpeg());
        var checksheet = await OpenAsync();

        // The host's picker asks on the console; the answer is typed once the question is out.
        var attach = Get<ChecksheetAttachmentService>().AttachDocumentFromFilesAsync(checksheet);
        Console.SetIn(new StringReader(file + "\n"));
        _console.Start();
        var result = await attach;

        // ErrorMessage becomes the assertion's message when the attach fails.
        Assert.True(result.IsSuccess, result.ErrorMessage);
        var document = Assert.Single(ReadBack().Documents!);
        // The document keeps the picked file's name, has type external_doc and is linked to the
        // seeded catalog as its workpack.
        Assert.Equal((name, "external_doc", _catalogId), (document.Filename, document.Type, document.WorkpackId));
        Assert.True(File.Exists(Path.Combine(Paths.Documents(_catalogId), name)));
        if (name.EndsWith(".jpg"))
        {
            // Stored upright: the picture's left (red) half is now its bottom half.
            using var stored = SKBitmap.Decode(Path.Combine(Paths.Documents(_catalogId), name));
            // Orientation 7 swaps the axes, so the 40x20 source comes back 20 wide and 40 high.
            Assert.Equal((20, 40), (stored.Width, stored.Height));
            // (10,30) lies in the bottom half and (10,10) in the top half; thresholds of 200 leave
            // room for JPEG loss in the colours.
            Assert.True(stored.GetPixel(10, 30).Red > 200 && stored.GetPixel(10, 10).Blue > 200);
        }
    }

    /// <summary>A 40x20 JPEG, left half red and right half blue, whose EXIF orientation is 7 (transverse).</summary>
    private static byte[] TransverseJpeg()
    {
        using var bitmap = new SKBitmap(40, 20);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Blue);
            // The red rectangle covers x 0–20 of the 40-pixel width, which is the left half.
            canvas.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Red });
        }
        var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95).ToArray();
        byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0"u8, .. "MM"u8, 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 7, 0, 0, 0, 0, 0, 0];
        // The EXIF segment is placed right after the first two bytes, the JPEG start-of-image
        // marker, so it comes before the encoder's own segments.
        return [.. jpeg[..2], .. exif, .. jpeg[2..]];
    }

    [Fact]
    public async Task Job10_SignAsInANestedSection_ReachesTheFormsSignHandler()
    {
        // Services that bUnit does not register itself are taken from the app's root provider.
        _context.Services.AddFallbackServiceProvider(_app.Services);
        // Loose mode answers JS calls that have no setup with defaults instead of failing the
        // render.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        var inspector = new Inspector { Name = "Jane", Signature = "data:image/png;base64,AAAA" };
        // The inspector the Sign as button should pass on; Assert.Same later checks that this
        // exact instance arrives.
        _app.Services.GetRequiredService<SignatureService>().Set(inspector);
        var signed = new List<Inspector>();
        // The signature field lies one subsection below the rendered section, so the click has to
        // travel up through the nested section component to the top component's OnSign.
        var section = new ChecksheetSection { Name = "Witnesses", FieldName = "witnesses", Fields = [], Sections =
            [new ChecksheetSection { Name = "Site", FieldName = "site", Sections = [],
                Fields = [new DataField { ItemNo = 1, FieldName = "witness", Name = "Witness", InputType = InputType.Signature, Value = "" }] }] };
        var checksheet = await OpenAsync();

        var cut = _context.Render<TelerikRootComponent>(root => root.AddChildContent<ChecksheetSectionComponent>(p => p
            .Add(x => x.Section, section)
            .Add(x => x.Checksheet, checksheet)
            .Add(x => x.OnSign, signed.Add)));
        await cut.FindAll("button").Single(b => b.TextContent.Contains("Sign as")).ClickAsync(new());

        Assert.Same(inspector, Assert.Single(signed));
    }

    [Fact]
    public async Task Job9_DeviceSelector_DisposesTheContextOfItsCatalogLoad()
    {
        // Concurrent queue, because the factory may be called from threads other than the test's
        // while the component loads.
        var contexts = new System.Collections.Concurrent.ConcurrentQueue<InspectionContext>();
        var factory = _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>();
        // Registered before the fallback provider, so this recording factory is found first and
        // the app's own factory is only wrapped.
        _context.Services.AddSingleton<IDbContextFactory<InspectionContext>>(new RecordingFactory(factory, contexts));
        _context.Services.AddFallbackServiceProvider(_app.Services);
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        var checksheet = await OpenAsync();

        _context.Render<TelerikRootComponent>(root => root.AddChildContent<AssociatedDevicesSelector>(p => p
            .Add(x => x.Checksheet, checksheet)));

        static bool Disposed(InspectionContext db)
        {
            // Reading Model on a disposed DbContext throws ObjectDisposedException, which serves
            // as the disposal check.
            try { _ = db.Model; return false; }
            catch (ObjectDisposedException) { return true; }
        }
        // Polls for up to five seconds because the catalog load can finish after rendering
        // returns. At least one context must have been created, so a selector that made none still
        // fails.
        Assert.True(SpinWait.SpinUntil(() => !contexts.IsEmpty && contexts.All(Disposed), TimeSpan.FromSeconds(5)));
    }

    private sealed class RecordingFactory(IDbContextFactory<InspectionContext> inner, System.Collections.Concurrent.ConcurrentQueue<InspectionContext> created) : IDbContextFactory<InspectionContext>
    {
        public InspectionContext CreateDbContext()
        {
            var db = inner.CreateDbContext();
            created.Enqueue(db);
            return db;
        }
    }

    [Fact]
    public async Task Job9_LeavingWhileATimedSaveIsHeldUp_StillDetachesTheChecksheet()
    {
        _context.Services.AddScoped<WindowSizeService>();
        // The fallback here is the test scope rather than the root, so the page shares
        // ChecksheetStateManager and its context with Get and the test can inspect that context's
        // tracking.
        _context.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        // The page's window-size module gets a fixed 1200x800 answer.
        _context.JSInterop.SetupModule("./js/getWindowSize.js").Setup<WindowDimensions>("getWindowSize").SetResult(new() { Width = 1200, Height = 800 });
        var checksheet = await OpenAsync();
        // The semaphore that the page's saves wait on.
        var saves = Get<ChecksheetSyncManager>().SaveSemaphore;
        _context.Render<TelerikRootComponent>(root => root.AddChildContent<Pages.ChecksheetPage>(p => p.Add(x => x.ChecksheetId, _checksheetId)));

        // Another save holds the semaphore past the first timed save (after 10 s) and past the
        // 10 s the page waits for that save once it is left.
        await saves.WaitAsync();
        await Task.Delay(TimeSpan.FromSeconds(11));
        await _context.DisposeComponentsAsync();
        // By the end of this wait the page has given up on the held save, so its leaving path has
        // already run while that save is still blocked.
        await Task.Delay(TimeSpan.FromSeconds(11));
        saves.Release();

        // Allows two seconds for the freed save to run, then takes the semaphore so the entry
        // state is read while no save is in progress.
        await Task.Delay(TimeSpan.FromSeconds(2));
        await saves.WaitAsync();
        // Detached means the leaving page took the checksheet out of the state manager's shared
        // context, even though the held save ran afterwards.
        var state = Get<ChecksheetStateManager>().Context.Entry(checksheet).State;
        saves.Release();
        Assert.Equal(EntityState.Detached, state);
    }

    /// <summary>
    /// Grade D with type d shows 101 (DCV, ProtD) and 103 (D, ProtD) and hides 102, which has only
    /// ProtE. With grade C and no types only the grade filters, keeping 101 and 102, whose grades
    /// include C. 104 never appears because only the first three questions are on the sheet.
    /// </summary>
    [Theory]
    [InlineData("D", new[] { "d" }, new[] { 101, 103 })]
    [InlineData("V", new[] { "d" }, new[] { 101 })]
    [InlineData("D", new[] { "e" }, new[] { 101, 102 })]
    [InlineData("C", new string[0], new[] { 101, 102 })]
    public async Task QuestionVisibility_FollowsGradeAndProtectionType(string grade, string[] protectionTypes, int[] visible)
    {
        var checksheet = await OpenAsync();
        checksheet.Grade = grade;
        checksheet.ProtectionType = [.. protectionTypes];

        InspectionQuestionHelper.UpdateFieldVisibility(checksheet);

        // Only CheckItem fields count, and those hidden by UpdateFieldVisibility are left out.
        Assert.Equal(visible, Fields(checksheet).Where(f => f.InputType == InputType.CheckItem && !f.IsHidden).Select(f => f.ItemNo));
    }

    [Theory]
    [InlineData("d", true)]
    [InlineData("e", false)]
    public async Task ProtectionTypePopup_KeepsATypeWithAnOpenDefect(string type, bool kept)
    {
        _context.Services.AddFallbackServiceProvider(_app.Services);
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        var popup = _context.Render<TelerikRootComponent>(root => root.AddChildContent<ProtectionTypeSelectorPopup>(p => p
            .Add(x => x.AvailableProtectionTypes, ["d", "e"])
            .Add(x => x.MasterProtectionTypes, ["d", "e"])
            .Add(x => x.InitialSelectedOptions, [true, true])
            .Add(x => x.CatalogId, _catalogId)
            .Add(x => x.ChecksheetDossierId, 7))).FindComponent<ProtectionTypeSelectorPopup>();
        // Open runs through the renderer's dispatcher, as component methods must.
        await popup.InvokeAsync(popup.Instance.Open);

        // Waits because the toggle buttons appear only after opening has rendered them.
        popup.WaitForElement("[data-tutorial='protection-toggles'] button");
        await popup.FindAll("[data-tutorial='protection-toggles'] button").Single(b => b.TextContent.Trim() == type).ClickAsync(new());
        Assert.Equal(kept, popup.Markup.Contains($"Protection type '{type}' cannot be deactivated because item no. 103 contains a defect"));
        await popup.FindAll("button").Single(b => b.TextContent.Trim() == "Confirm").ClickAsync(new());

        // ResultTask completes when Confirm is clicked and carries the selected types.
        var result = (ProtectionTypeResult)(await popup.Instance.ResultTask)!;
        Assert.Equal(kept, result.SelectedProtectionTypes!.Contains(type));
    }

    [Fact]
    public async Task FailedSave_StillEndsTheStartedSave_SoWaitingForPendingSavesReturns()
    {
        var checksheet = await OpenAsync();
        // A changed answer gives the save an update to write.
        Fields(checksheet).Single(f => f.ItemNo == 101).Value = "Y";
        // The sheet is deleted meanwhile, so the save's update finds no row.
        using (var db = _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext())
            db.Checksheets.Where(cs => cs.Id == _checksheetId).ExecuteDelete();

        // ThrowsAnyAsync also accepts derived exception types such as
        // DbUpdateConcurrencyException.
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => Get<ChecksheetSaveManager>().SaveAsync(checksheet));
        // If the failed save had left its entry open, this wait would not finish and the
        // five-second timeout would fail the test.
        await Get<ChecksheetStateManager>().WaitForPendingSaves(_checksheetId).WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task WaitForPendingSaves_OnTheUiThreadWhileASaveHoldsTheSemaphore_ReturnsOnceItEnds()
    {
        var checksheet = await OpenAsync();
        var ui = new UiDispatcher();
        // A background thread runs the dispatcher loop and stands in as the UI thread;
        // IsBackground keeps it from holding the process open.
        new Thread(() => ui.Run(() => { })) { IsBackground = true }.Start();
        var semaphore = Get<ChecksheetSyncManager>().SaveSemaphore;
        // Carries the task returned by WaitForPendingSaves out of the UI thread to the test.
        var waiting = new TaskCompletionSource<Task>();
        try
        {
            // The save finishes on the UI thread, as an awaited write started there does.
            ui.Dispatch(async () =>
            {
                await semaphore.WaitAsync();
                await Task.Delay(200);
                semaphore.Release();
            });
            // Queued after the save, so it runs on the UI thread while the save holds the
            // semaphore. A wait that blocked this thread would stop the save's release from
            // running there, and the timeouts below would fail.
            ui.Dispatch(() => waiting.SetResult(Get<ChecksheetStateManager>().WaitForPendingSaves(checksheet.Id)));

            // The first timeout covers getting the wait task from the UI thread; the second covers
            // that task finishing.
            await (await waiting.Task.WaitAsync(TimeSpan.FromSeconds(5))).WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            // In finally, so the dispatcher thread is told to stop even when an assertion fails.
            ui.Quit();
        }
    }

    /// <summary>
    /// Answering a question, commenting or changing the grade counts as a first edit. Renaming the
    /// description leaves the sheet NotStarted.
    /// </summary>
    [Theory]
    [InlineData("value", ChecksheetStatus.InProgress)]
    [InlineData("comment", ChecksheetStatus.InProgress)]
    [InlineData("grade", ChecksheetStatus.InProgress)]
    [InlineData("description", ChecksheetStatus.NotStarted)]
    public async Task FirstEdit_MovesNotStartedToInProgress(string edit, ChecksheetStatus expected)
    {
        var checksheet = await OpenAsync();
        var question = Fields(checksheet).Single(f => f.ItemNo == 101);
        switch (edit)
        {
            case "value": question.Value = "Y"; break;
            case "comment": question.Comment = "ok"; break;
            case "grade": checksheet.Grade = "V"; break;
            case "description": checksheet.Description = "renamed"; break;
        }

        await Get<ChecksheetSaveManager>().SaveAsync(checksheet);

        Assert.Equal(expected, ReadBack().Status);
    }

    private void Seed()
    {
        using var db = _app.Services.GetRequiredService<IDbContextFactory<InspectionContext>>().CreateDbContext();
        // Migrate builds the schema in the new store before any rows are added.
        db.Database.Migrate();
        InspectionQuestion Question(int itemNo, string grade, Action<InspectionQuestion> prot)
        {
            // Every question uses IqsId 9, the same as the catalog's.
            var question = new InspectionQuestion { Id = Guid.NewGuid(), IqsId = 9, ItemNo = itemNo, InspGrade = grade, ExGroup = "g", ExGroupLabel = "General", Inspection = $"Question {itemNo}" };
            prot(question);
            return question;
        }
        List<InspectionQuestion> questions =
        [
            Question(101, "DCV", q => { q.ProtD = 1; q.ProtE = 1; }),
            Question(102, "DC", q => q.ProtE = 1),
            Question(103, "D", q => q.ProtD = 1),
            Question(104, "D", q => q.ProtE = 1)
        ];
        db.InspectionQuestions.AddRange(questions);
        db.Catalogs.Add(new Catalog
        {
            Id = _catalogId, Name = "Plant", IqsId = 9, MetaData = new Metadata(), AreaPhotos = [],
            Project = new Project { JobNo = "J1", Description = "Unit", Client = "Client" },
            Checksheets =
            [
                new Checksheet
                {
                    Id = _checksheetId, TagNo = "T-1", DossierId = 7, Grade = "D", Status = ChecksheetStatus.NotStarted, Documents = [], Photos = [],
                    Sections =
                    [
                        new ChecksheetSection { ItemNo = 1, FieldName = "equipment_data", Name = "Equipment Data", Sections = [],
                            Fields = [new DataField { ItemNo = 1, FieldName = "tag_no", Name = "Tag No", InputType = InputType.TextInput, Editable = true }] },
                        new ChecksheetSection { ItemNo = 2, FieldName = "iqs", Name = "Inspection Questions", Fields = [],
                            Sections = [new ChecksheetSection { ItemNo = 101, FieldName = "ex_group_g", Name = "General", Sections = [],
                                Fields = [.. questions.Take(3).Select(q => new DataField { ItemNo = q.ItemNo, InputType = InputType.CheckItem, Value = "NC", Editable = true, InspectionQuestionId = q.Id })] }] },
                        InspectionBuilder.CreateSignOff(InspectionBuilder.DefaultSignatureFields)
                    ]
                }
            ],
            Adhd =
            [
                new Defect { DefectsId = 1, DossierId = "7", ItemNo = "103", Status = "Open", Priority = "1", ActionedDt = "", ActionType = "", Name = "Flamepath" },
                new Defect { DefectsId = 2, DossierId = "7", ItemNo = "104", Status = "Closed", Priority = "1", ActionedDt = "", ActionType = "", Name = "Terminals" }
            ]
        });
        db.SaveChanges();
    }
}
