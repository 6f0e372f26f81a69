using CommunityToolkit.Maui;
using Camera.MAUI;
using LorraTix.Constants;
using LorraTix.Inspection;
using LorraTix.Inspection.Manager.IO;
using LorraTix.ViewModels;
using LorraTix.Legacy;
using LorraTix.Services.Navigation;
using LorraTix.Services.UI;
using LorraTix.Services.Camera;
using LorraTix.Services.Workpack;
using LorraTix.Services.Device;
using LorraTix.Helpers;
using Microsoft.Extensions.Logging;
using LorraTix.Services.IO;
using LorraTix.Inspection.Manager.Data;
using Microsoft.EntityFrameworkCore;
using Sentry;

namespace LorraTix;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseMauiCommunityToolkitCamera()
            .UseMauiCameraView()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("fa-solid-900.ttf", FA.Solid);
                fonts.AddFont("fa-regular-400.ttf", FA.Regular);
            });

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddTelerikBlazor();

        // Singleton factory plus a scoped InspectionContext; the database lives beside the app's
        // other files.
        builder.Services.AddDbContextFactory<InspectionContext>(options => options
            .UseSqlite($"Data Source={Path.Combine(FileSystem.AppDataDirectory, "inspection.db")}")
            .AddInterceptors(new SentryCommandInterceptor()));

        builder.Services.AddSingleton<IPathService, PathService>();
        // Singleton: the reference count must be shared by every caller.
        builder.Services.AddSingleton<IKeepAwakeService, KeepAwakeService>();
        builder.Services.AddTransient<IFileValidationService, FileValidationService>();
        builder.Services.AddTransient<OldChecksheetConverter>();
        builder.Services.AddTransient<OldWorkpackDataImporter>();
        builder.Services.LoadExOnlineServices();
        builder.Services.LoadWindowsManagementServices();

        // An empty DSN (the setting unset) leaves Sentry off.
        SentrySdk.Init(options =>
        {
            options.Dsn = Environment.GetEnvironmentVariable("LORRATIX_SENTRY_DSN") ?? "";
            options.SetBeforeSend(FilterSentryEvent);
        });

        CleanUpCache();

        return builder.Build();
    }

    /// <summary>
    /// Registers workpack, checksheet and session services, and returns the same collection so
    /// calls can be chained.
    /// </summary>
    private static IServiceCollection LoadExOnlineServices(this IServiceCollection services)
    {
        // Register WorkpackTransferService and its dependencies
        // Transient: 5-stage operation with injected optional sanitizer; no shared state between uses.
        services.AddTransient<WorkpackTransferService>();
        // Transient: loads catalog lazily on construct; called infrequently.
        services.AddTransient<WorkpackCatalogLoader>();
        // Transient: stateless dependency-free diff utility
        services.AddTransient<ChecksheetComparisonService>();
        // Transient: stateless dependency-free clone utility
        services.AddTransient<ChecksheetCloningService>();
        // Transient: stateless dependency-free file merger
        services.AddTransient<WorkpackFileMerger>();
        // Transient: stateless dependency-free ADHD merger
        services.AddTransient<AdhdMerger>();
        // Singleton: shares ExecuteAndRestart handler with OverviewComponent; no mutable per-op state.
        services.AddSingleton<WorkpackMergeService>();
        // Transient: stateless service — no reason to keep alive between uses
        services.AddTransient<LoadWorkpackServiceResolver>();
        // Singleton: one instance notifies all active ChecksheetSaveManagers across workpacks.
        services.AddSingleton<SaveCompletionNotifier>();
        // Singleton: one instance owns all open DataSessions and saves them from any page on exit.
        services.AddSingleton<AppSaveService>();
        // Singleton: all ProSync Open State is kept in memory once, so it can be shared between DataSessions.
        services.AddSingleton<ChecksheetSyncManager>();
        // Scoped: per-Blazor-circuit selection state for ChecksheetOverview (tree persistence)
        services.AddScoped<ChecksheetStateManager>();
        // Scoped: per-Blazor-circuit; ChecksheetOverview type binds to one circuit.
        services.AddScoped<ChecksheetSaveManager>();
        // Singleton: canvas animations occur on a background thread.
        services.AddSingleton<SignatureService>();
        // Transient: Database scope is in data access method.
        services.AddTransient<ChecksheetAuditorService>();
        // Transient: creates & seeds new Checksheet files, and triggers a new workpack DataSession after
        services.AddTransient<NewChecksheetService>();
        // Scoped: per-session attachment handling; session injected at call time
        services.AddScoped<ChecksheetAttachmentService>();
        // Singleton: shared toast state; new workpack load warning re-displayed on page navigation
        services.AddSingleton<WorkpackImportWarningService>();
        // Transient: each ILoadWorkpackService call parses a single workpack from a ZIP on demand; no
        // mutable state.
        services.AddTransient<ILoadWorkpackService, LoadOldWorkpackService>();
        // This is the second ILoadWorkpackService registration. A plain ILoadWorkpackService
        // dependency resolves to this last one, while IEnumerable<ILoadWorkpackService> yields
        // both, old loader first. Swapping the order changes which loader single-service consumers
        // get.
        services.AddTransient<ILoadWorkpackService, LoadWorkpackService>();
        services.AddTransient<WorkpackFileService>();
        // Singleton: single-fire preload guard across UI-triggered and native double-click entry points
        services.AddSingleton<ExampleWorkpackPreloadService>();
        services.AddSingleton<FileActivationService>();
        return services;
    }

    private static IServiceCollection LoadWindowsManagementServices(this IServiceCollection services)
    {
        // Add window management service
        if (DeviceInfo.Platform == DevicePlatform.Android ||
            DeviceInfo.Platform == DevicePlatform.iOS ||
            DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            // iOS, Android, OSX
            // Go fullscreen on app start up. Provides a menu replacement on mobile/for small screens.
            services.AddSingleton<IWindowsManagementService, VirtualWindowsManagementService>();
        }
        else
        {
            // Windows
            services.AddSingleton<IWindowsManagementService, WindowsManagementService>();
        }
        services.AddScoped<WindowSizeService>();
        // Singleton: thread-safe state machine for inspection navigation
        services.AddSingleton<InspectionStateService>();
        
        // Choose camera service based on platform
        // CommunityToolkit.Maui.Camera doesn't support Windows 10, so we only register the camera service for Windows 11
        if (WindowsVersionHelper.IsWindows10OrOlder)
        {
            // Windows 10: Use the legacy camera implementation
            services.AddTransient<LegacyCameraPage>();
        }
        else
        {
            // Windows 11+ and all other platforms: Use CommunityToolkit.Maui.Camera
            // Transient: has CancellationTokenSource state; each navigation to CameraPage should start fresh.
            services.AddTransient<CameraPage>();
            // Transient: TakePhotoCommand holds IsTakingPhoto mutable state; fresh per navigation.
            services.AddTransient<CameraPageViewModel>();
            // Transient: debounce timestamp is per-navigation.
            services.AddTransient<CameraPermissionService>();
            services.AddTransient<PhotoCaptureService>();
            // Transient: has CancellationTokenSource state; each navigation to CameraPage should start fresh.
            services.AddTransient<CameraLifecycleService>();
            services.AddTransient<ITorchService, TorchService>();
            services.AddTransient<IExposureService, ExposureService>();
            services.AddSingleton<IVolumeShutterService, VolumeShutterService>();
            services.AddTransient<IBarcodeScannerService, BarcodeScannerService>();
            services.AddTransient<CameraBarcodeReaderPage>();
        }
        
        // Shared registrations below this line
        services.AddTransient<MainPage>();
        services.AddTransient<DocumentsWindowsService>();
        // Singleton: shared Telerik TelerikWindowManager refence is kept in memory once
        services.AddSingleton<DialogService>();
        // Transient: camera scanner service is intended to be short-lived, providing UX feedback.
        services.AddTransient<QrCodeScannerService>();
        // Singleton: registry holds Func delegates — no per-instance state to isolate.
        services.AddSingleton<TutorialRegistry>();
        // Singleton: one per window, shared spotlight state between TutorialDrawer, TutorialViewModel, ShowBox
        services.AddSingleton<TutorialService>();
        return services;
    }
    
    /// <summary>
    /// Deletes only top-level *.zip files, since GetFiles does not recurse, and the two named
    /// subfolders. Anything else in the cache directory is kept.
    /// </summary>
    public static void CleanUpCache() 
    {
        var cacheDir = FileSystem.CacheDirectory;
        // A missing cache directory means there is nothing to clean.
        if (!Directory.Exists(cacheDir))
            return;

        // Delete share-sourced .zip files
        foreach (var file in Directory.GetFiles(cacheDir, "*.zip"))
        {
            // A file that cannot be deleted, for example one still open, is left in place and the
            // loop moves on.
            try { File.Delete(file); } catch { }
        }

        // Delete app-managed cache subfolders
        foreach (var subDir in new[] { "DownloadedWorkpacks", "Transfer" })
        {
            var path = Path.Combine(cacheDir, subDir);
            if (Directory.Exists(path))
            {
                // A failed recursive delete leaves the folder, possibly partly emptied, and the
                // next folder name is still tried.
                try { Directory.Delete(path, recursive: true); } catch { }
            }
        }
    }

    /// <summary>
    /// Filters Sentry events before upload:
    /// 1. ANR (Application Not Responding) events are kept and reported at Info level.
    /// 2. Camera lifecycle noise is suppressed.
    /// 3. Internal .NET MAUI framework noise is suppressed.
    /// 4. JS interop disposal noise is suppressed.
    /// Everything else passes through unchanged.
    /// </summary>
    private static SentryEvent? FilterSentryEvent(SentryEvent sentryEvent)
    {
        // 1. ANR forwarding
        if (IsAnrEvent(sentryEvent))
        {
            // ANR is checked first so these events are always sent, even when their text would
            // also match a suppression rule below.
            sentryEvent.Level = SentryLevel.Info;
            return sentryEvent;
        }

        // 2. Camera lifecycle suppression
        if (IsCameraLifecycleNoise(sentryEvent))
            return null;

        // Message-only events pass from here. The camera check above runs before this point
        // because it also reads the formatted message.
        var exception = sentryEvent.Exception;
        if (exception == null)
            return sentryEvent;

        // 3. .Net MAUI framework internal noise
        if (IsFrameworkInternalNoise(exception, sentryEvent))
            return null;

        // 4. JSRuntime disposal errors
        if (IsJsDisposalNoise(exception))
            return null;

        return sentryEvent;
    }
    
    /// <summary>
    /// All matches are case-sensitive substrings, so any formatted message containing "ANR"
    /// qualifies.
    /// </summary>
    private static bool IsAnrEvent(SentryEvent sentryEvent)
    {
        var messageText = sentryEvent.Message?.Formatted;
        if (messageText != null && messageText.Contains("ANR"))
            return true;

        var exceptionTypeName = sentryEvent.Exception?.GetType().Name;
        if (exceptionTypeName != null && exceptionTypeName.Contains("ApplicationNotResponding"))
            return true;

        // Covers events where only the Sentry exception data, not an Exception object, carries the
        // type name.
        var exceptionMessageTypeName = sentryEvent.SentryExceptions?.FirstOrDefault()?.Type;
        return exceptionMessageTypeName != null && exceptionMessageTypeName.Contains("ApplicationNotResponding");
    }

    private static bool IsCameraLifecycleNoise(SentryEvent sentryEvent)
    {
        // When an exception is present, its message is used and the event message is ignored. The
        // empty fallback keeps Contains from seeing null.
        var msg = sentryEvent.Exception?.Message ?? sentryEvent.Message?.Formatted ?? "";

        if (msg.Contains("CameraDevice was already closed"))
            return true;

        if (msg.Contains("Camera2 executor shutdown race"))
            return true;

        if (msg.Contains("CAMERA_DISCONNECTED") || msg.Contains("CAMERA_ERROR"))
            return true;
        
        // Only the first entry of SentryExceptions is checked for module and type.
        var module = sentryEvent.SentryExceptions?.FirstOrDefault()?.Module ?? "";
        if (module.Contains("android.hardware.camera2"))
            return true;

        var type = sentryEvent.SentryExceptions?.FirstOrDefault()?.Type ?? "";
        if (type.Contains("CameraAccessException"))
            return true;

        // IllegalStateException alone is not enough; the message must also mention CameraDevice.
        if (type.Contains("IllegalStateException") && msg.Contains("CameraDevice"))
            return true;

        return false;
    }
    
    private static bool IsFrameworkInternalNoise(Exception exception, SentryEvent sentryEvent)
    {
        var msg = exception.Message ?? "";

        // This type string comes from the Sentry data, not the Exception object, so it matches
        // regardless of the runtime exception type.
        var exceptionType = sentryEvent.SentryExceptions?.FirstOrDefault()?.Type ?? "";
        if (exceptionType.Contains("InvokeVirtualOrInterfaceWithJValues"))
            return true;

        // && binds tighter than ||, so each line pairs one exception type with one message
        // fragment.
        return exception is InvalidOperationException && msg.Contains("non-concurrent collections") ||
               exception is InvalidOperationException && msg.Contains("transition a task to a final state") ||
               exception is InvalidOperationException && msg.Contains("PlatformView cannot be null") ||
               exception is NotSupportedException && msg.Contains("Popped page does not appear on top") ||
               exception is NullReferenceException && IsNullRefFrameworkNoise(sentryEvent);
    }
    
    /// <summary>
    /// A NullReferenceException is dropped only when some frame's function or module names one of
    /// these framework areas.
    /// </summary>
    private static bool IsNullRefFrameworkNoise(SentryEvent sentryEvent)
    {
        return HasStackFrameContaining(sentryEvent, "DispatcherExtensions") ||
               HasStackFrameContaining(sentryEvent, "IpcSender") ||
               HasStackFrameContaining(sentryEvent, "WebView2WebViewManager.SendMessage") ||
               HasStackFrameContaining(sentryEvent, "PropertyMapper");
    }

    /// <summary>
    /// ObjectDisposedException counts only with a JS-related stack trace; a never-thrown exception
    /// has a null StackTrace and is kept. The disconnect check matches the runtime type name, so a
    /// type with another name is not caught.
    /// </summary>
    private static bool IsJsDisposalNoise(Exception exception)
    {
        // ObjectDisposed: disposed JSObjectReference / JSRuntime.
        if (exception is ObjectDisposedException ode &&
            (ode.StackTrace?.Contains("JSObjectReference") == true ||
             ode.StackTrace?.Contains("JSRuntime") == true))
            return true;

        // ArgumentNull: "Value cannot be null. (Parameter 'jsObjectReference')"
        if (exception is ArgumentNullException argEx && argEx.ParamName == "jsObjectReference")
            return true;

        // JSDisconnectedException — environment disconnect, not a code error.
        if (exception.GetType().Name.Contains("JSDisconnectedException"))
            return true;

        return false;
    }

    /// <summary>
    /// Searches the frames of every exception entry, not just the first. Null frame lists are
    /// skipped, and a null SentryExceptions yields false.
    /// </summary>
    private static bool HasStackFrameContaining(SentryEvent sentryEvent, string target)
    {
        return sentryEvent.SentryExceptions?
            .Select(ex => ex.Stacktrace?.Frames)
            .Where(frames => frames != null)
            .SelectMany(frames => frames!)
            .Any(frame =>
                (frame.Function ?? "").Contains(target) ||
                (frame.Module ?? "").Contains(target)) ?? false;
    }
}
