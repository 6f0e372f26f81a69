/*
 * Checks three start-up pieces: the keep-awake service that counts open requests, the non-public
 * Sentry event filter in MauiProgram reached through reflection, and the cache clean-up run
 * against the Essentials cache folder of a fresh data folder.
 */
using System.Reflection;
using LorraTix.Host;
using Sentry;

namespace LorraTix.Tests;

/// <summary>
/// Job 17 (keeping the computer awake) and job 18 (the crash-report filter and the cache clean-up
/// at start).
/// </summary>
public class StartupServicesTests
{
    [Fact]
    public void KeepAwake_BlocksSleepWhileAnyRequestIsOpen()
    {
        var keepAwake = new KeepAwakeService();
        // Two overlapping requests; the service stays active until both are released.
        var import = keepAwake.RequestActive();
        var merge = keepAwake.RequestActive();

        import.Dispose();
        Assert.True(keepAwake.IsActive);
        merge.Dispose();
        // Releasing the same request a second time must neither throw nor change the inactive
        // result.
        merge.Dispose();
        Assert.False(keepAwake.IsActive);
    }

    [Theory]
    [InlineData("ANR detected: main thread blocked", true)]
    [InlineData("CameraDevice was already closed", false)]
    [InlineData("Saving the checksheet failed", true)]
    public void CrashReportFilter_KeepsAnrAtInfo_DropsCameraNoise_PassesTheRest(string message, bool sent)
    {
        // The filter is private and static, so it is called through reflection with a null target.
        var filter = typeof(MauiProgram).GetMethod("FilterSentryEvent", BindingFlags.NonPublic | BindingFlags.Static)!;
        var sentryEvent = new SentryEvent { Message = new SentryMessage { Formatted = message }, Level = SentryLevel.Error };

        // A null result means the event is dropped and never sent.
        var result = (SentryEvent?)filter.Invoke(null, [sentryEvent]);

        Assert.Equal(sent, result != null);
        // ANR events are not dropped; they are kept with their level lowered from Error to Info.
        if (message.StartsWith("ANR"))
            Assert.Equal(SentryLevel.Info, result!.Level);
    }

    [Fact]
    public void CleanUpCache_RemovesCachedZipsAndDownloadAndTransferFolders()
    {
        var data = Directory.CreateTempSubdirectory("lorratix-cache").FullName;
        Essentials.Install(data, new ConsoleInput());
        var cache = FileSystem.CacheDirectory;
        Directory.CreateDirectory(Path.Combine(cache, "Transfer"));
        Directory.CreateDirectory(Path.Combine(cache, "DownloadedWorkpacks"));
        File.WriteAllText(Path.Combine(cache, "shared.zip"), "");
        File.WriteAllText(Path.Combine(cache, "keep.txt"), "");

        MauiProgram.CleanUpCache();

        // Only the plain file survives; the zip and both folders are removed.
        Assert.Equal(["keep.txt"], Directory.EnumerateFileSystemEntries(cache).Select(Path.GetFileName));
    }
}
