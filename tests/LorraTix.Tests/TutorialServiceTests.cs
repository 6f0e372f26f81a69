/*
 * Drives the TutorialService built by CreateMauiApp through full tours, skips, a global disable
 * and navigation. Each test owns a temporary data folder, and Restart disposes the current app,
 * installs the Essentials folders over that same folder and builds a new app, so only what the
 * service saved survives. The tour tests run identically for four tour ids.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Host;
using LorraTix.Messages.Navigation;
using LorraTix.Services.UI;
using Microsoft.AspNetCore.Components.Routing;

namespace LorraTix.Tests;

/// <summary>
/// The tour rules of the TutorialService that CreateMauiApp registers, with the host's preference
/// and secure storage files; a restart is a new app over the same data folder.
/// </summary>
public class TutorialServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts on an empty folder with no
    /// tour yet finished.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("lorratix-tutorial").FullName;
    private MauiApp _app = null!;

    public TutorialServiceTests() => Restart();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Resolved on each use, so after Restart it comes from the new app rather than the disposed
    /// one.
    /// </summary>
    private TutorialService Tutorials => _app.Services.GetRequiredService<TutorialService>();

    private void Restart()
    {
        // Null on the first call from the constructor, hence the null check.
        _app?.Dispose();
        Essentials.Install(_data, new ConsoleInput());
        _app = MauiProgram.CreateMauiApp();
    }

    [Theory]
    [InlineData("main")]
    [InlineData("workpack")]
    [InlineData("checksheet")]
    [InlineData("protection-type")]
    public async Task FinishedTour_IsKeptAcrossARestart_AndDoesNotStartByItselfAgain(string id)
    {
        Assert.True(await Tutorials.ShouldShowTutorialAsync(id));
        await Tutorials.StartTutorialAsync(id);
        Assert.Equal(id, Tutorials.CurrentTutorialId);
        // The NextStepAsync on the last step ends the tour, which the check after the loop
        // confirms.
        for (var step = 0; step < Tutorials.GetTotalSteps(); step++)
        {
            Assert.True(Tutorials.IsActive);
            Assert.Equal(step, Tutorials.GetCurrentStepIndex());
            await Tutorials.NextStepAsync();
        }
        Assert.False(Tutorials.IsActive);

        // The finished tour must be read back from storage by the new app, while each other tour
        // is still due.
        Restart();
        Assert.False(await Tutorials.ShouldShowTutorialAsync(id));
        foreach (var other in Tutorials.GetAvailableTutorials().Where(p => p.TutorialId != id))
            Assert.True(await Tutorials.ShouldShowTutorialAsync(other.TutorialId));
    }

    [Theory]
    [InlineData("main")]
    [InlineData("workpack")]
    [InlineData("checksheet")]
    [InlineData("protection-type")]
    public async Task Skip_JumpsToTheFinalStep_WhichEndsTheTour(string id)
    {
        await Tutorials.StartTutorialAsync(id);
        // Skip moves to the last step but keeps the tour running; only the following NextStepAsync
        // ends it and records it as completed.
        await Tutorials.SkipTutorialAsync();

        Assert.True(Tutorials.IsActive);
        Assert.Equal(Tutorials.GetTotalSteps() - 1, Tutorials.GetCurrentStepIndex());
        Assert.Equal(Tutorials.CurrentProvider!.GetFinalStepId(), Tutorials.CurrentStep!.Id);
        await Tutorials.NextStepAsync();
        Assert.False(Tutorials.IsActive);
        Assert.True(await Tutorials.HasCompletedTutorialAsync(id));
    }

    [Fact]
    public async Task DisabledGlobally_KeptAcrossARestart_StopsAutomaticStartsButNotManualOnes()
    {
        await Tutorials.DisableAllTutorialsAsync();
        Restart();

        Assert.False(await Tutorials.ShouldShowTutorialAsync("checksheet"));
        // A plain start obeys the saved disable, while SafeStartTutorialAsync with true still
        // starts the tour at its welcome step, as a manual start would.
        await Tutorials.StartTutorialAsync("checksheet");
        Assert.False(Tutorials.IsActive);
        await Tutorials.SafeStartTutorialAsync("checksheet", true);
        Assert.True(Tutorials.IsActive);
        Assert.Equal("checksheet-welcome", Tutorials.CurrentStep!.Id);
    }

    [Fact]
    public async Task NavigationAway_EndsTheTour()
    {
        await Tutorials.StartTutorialAsync("workpack");
        // First the tour's own page is reported and one step is taken, so the next location change
        // really leaves the page.
        WeakReferenceMessenger.Default.Send(new LocationChangedMessage(new LocationChangedEventArgs("/workpack/1", false)));
        await Tutorials.NextStepAsync();

        WeakReferenceMessenger.Default.Send(new LocationChangedMessage(new LocationChangedEventArgs("/checksheet/1", false)));

        // The end is handled asynchronously, so this polls up to 50 times at 100 ms, about 5
        // seconds, before checking.
        for (var wait = 0; wait < 50 && !await Tutorials.HasCompletedTutorialAsync("workpack"); wait++)
            await Task.Delay(100);
        Assert.False(Tutorials.IsActive);
        Assert.True(await Tutorials.HasCompletedTutorialAsync("workpack"));
    }
}
