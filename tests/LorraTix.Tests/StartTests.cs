/*
 * Starts the app on its own UI thread the way the host does, opens the first window, then checks
 * over HTTP and in the database that startup served the page and applied the migrations. The UI
 * loop hands the built MauiApp back through a TaskCompletionSource, and the window's address is
 * read from what the host prints, so console output is captured and restored afterwards. Parallel
 * test runs are turned off for the whole assembly because these tests replace process-wide state:
 * Console.Out, the current dispatcher and the Essentials data folder.
 */
using LorraTix.Host;
using LorraTix.Inspection.Manager.Data;
using Microsoft.EntityFrameworkCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraTix.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_AsTheHostRunsIt_MigratesTheDatabaseAndServesTheFirstWindow()
    {
        // A fresh folder per run, so the database file checked at the end can only have been
        // created by this start.
        var data = Directory.CreateTempSubdirectory("lorratix-start").FullName;
        // Must run before the window opens, because the web view looks up the manifest named after
        // the test host.
        UseHostWebAssets();
        // With the folders installed under data, the database is expected at
        // data/AppData/inspection.db.
        Essentials.Install(data, new ConsoleInput());
        var ui = new UiDispatcher();
        DispatcherProvider.SetCurrent(ui);
        var output = new StringWriter();
        var console = Console.Out;
        // Wrapped in Synchronized because the UI thread writes while this thread later reads the
        // buffer.
        Console.SetOut(TextWriter.Synchronized(output));
        var started = new TaskCompletionSource<MauiApp>();
        // A background thread, so a UI loop that never ends cannot keep the test process alive.
        new Thread(() => ui.Run(() =>
        {
            try
            {
                var app = MauiProgram.CreateMauiApp();
                new WindowHost(app, 5380, ui.Quit).OpenFirst();
                started.SetResult(app);
            }
            catch (Exception e)
            {
                // Forwarding the exception makes the await below rethrow it at once instead of
                // running into the 60-second timeout.
                started.SetException(e);
            }
        })) { IsBackground = true }.Start();

        try
        {
            var app = await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
            // "Window 1: " is 10 characters, so Substring(10) leaves the address; Single fails if
            // the line is missing or printed twice.
            var address = output.ToString().Split('\n').Single(line => line.StartsWith("Window 1: ")).Substring(10).Trim();

            using var http = new HttpClient();
            Assert.Contains("id=\"app\"", await http.GetStringAsync(address));
            Assert.True(File.Exists(Path.Combine(data, "AppData", "inspection.db")));
            using var db = app.Services.CreateScope().ServiceProvider.GetRequiredService<InspectionContext>();
            // No pending migrations means startup already migrated the new database file.
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            // Querying Catalogs fails if its table is missing.
            Assert.NotNull(await db.Catalogs.ToArrayAsync());
        }
        finally
        {
            // Console output is restored before the loop is stopped, so later tests write to the
            // real console.
            Console.SetOut(console);
            ui.Quit();
        }
    }

    /// <summary>
    /// The web view finds the app's files through the static web assets manifest of the program
    /// that runs it; here that program is the test host.
    /// </summary>
    internal static void UseHostWebAssets() =>
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LorraTix.Host.staticwebassets.runtime.json"),
            Path.Combine(AppContext.BaseDirectory, $"{System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name}.staticwebassets.runtime.json"), true);
}
