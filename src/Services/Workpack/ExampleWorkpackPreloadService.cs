using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.IO;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Serialization;
using Microsoft.EntityFrameworkCore;
using Sentry;

using MauiStorage = Microsoft.Maui.Storage.Preferences;
using MauiSecureStorage = Microsoft.Maui.Storage.SecureStorage;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Service to preload an example .iwp file on first app installation
/// This runs ALWAYS on first app launch (regardless of existing workpacks) to preload the example workpack
/// </summary>
public class ExampleWorkpackPreloadService
{
    private readonly IDbContextFactory<InspectionContext> _contextFactory;
    private readonly IEnumerable<ILoadWorkpackService> _loadWorkpackServices;

    // Resource name based on your build properties: LorraTix.Assets.Example Workpack.iwp
    private const string ExampleWorkpackResourceName = "LorraTix.Assets.Example Workpack.iwp";
    private const string ExampleWorkpackName = "Example Workpack (Tutorial)";
    private const string PreloadCompletionKey = "example_workpack_preloaded";

    public ExampleWorkpackPreloadService(
        IDbContextFactory<InspectionContext> contextFactory,
        IEnumerable<ILoadWorkpackService> loadWorkpackServices)
    {
        _contextFactory = contextFactory;
        _loadWorkpackServices = loadWorkpackServices;
    }

    // MauiStorage and MauiSecureStorage are MAUI static classes that cannot be mocked in unit tests.
    // These thin wrappers allow HasExampleWorkpackBeenPreloadedAsync and
    // MarkExampleWorkpackAsPreloadedAsync to be tested with real storage operations.

    private static async Task<string?> GetStoredValueAsync(string key)
    {
        // Secure storage is read first. A failure or an empty value there falls back to
        // Preferences.
        try
        {
            var secValue = await MauiSecureStorage.GetAsync(key);
            if (!string.IsNullOrEmpty(secValue)) return secValue;
        }
        catch { }

        return MauiStorage.ContainsKey(key) ? MauiStorage.Get(key, null) : null;
    }

    private static async Task SetStoredValueAsync(string key, string value)
    {
        // If secure storage cannot be written, the value goes to Preferences, which
        // GetStoredValueAsync also reads.
        try { await MauiSecureStorage.SetAsync(key, value); }
        catch { MauiStorage.Set(key, value); }
    }

    private static void RemoveStoredValue(string key)
    {
        // Cleared from both stores because the value may have been written to either.
        try { MauiSecureStorage.Remove(key); } catch { }
        MauiStorage.Remove(key);
    }

    private ILoadWorkpackService ResolveLoadWorkpackService(string workpackPath)
    {
        // Check if the catalog file has a version property — new-style workpack
        var catalogJson = File.ReadAllText(Path.Combine(workpackPath, Catalog.Filename));
        var header = JsonSerializer.Deserialize<CatalogBase>(catalogJson)!;

        // A Version in the catalog header selects the new-format loader, and no Version selects
        // LoadOldWorkpackService. First throws if no matching service is registered.
        return header.Version.HasValue
            ? _loadWorkpackServices.First(svc => svc is not LoadOldWorkpackService)
            : _loadWorkpackServices.First(svc => svc is LoadOldWorkpackService);
    }

    /// <summary>
    /// Preloads the example workpack if it hasn't been preloaded yet
    /// Extracts the embedded .iwp file and imports it as a regular workpack
    /// </summary>
    /// <returns>True if workpack was preloaded, false if it was already preloaded or failed</returns>
    public async Task<bool> PreloadExampleWorkpackAsync()
    {
        // Any non-empty stored marker counts, so this runs once per install.
        if (await HasExampleWorkpackBeenPreloadedAsync()) return false;

        try
        {
            // Check if an example workpack already exists in database (by name)
            await using var context = _contextFactory.CreateDbContext();
            var exampleWorkpackExists = await context.Catalogs
                .AnyAsync(c => c.Name == ExampleWorkpackName);
            
            // A catalog already named like the tutorial sets the marker without importing a second
            // copy.
            if (exampleWorkpackExists)
            {
                await MarkExampleWorkpackAsPreloadedAsync();
                return false; // Already exists, but mark as completed for future runs
            }

            var tempFilePath = await ExtractEmbeddedWorkpackAsync();
            
            // This id is both the catalog id and the folder name under Workpacks, which
            // ResetPreloadFlagAsync uses to find the folder.
            var workpackId = Guid.NewGuid();
            var destPath = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", workpackId.ToString());
            await WorkpackFileService.ExtractAsync(tempFilePath, destPath);
            
            var loaderService = ResolveLoadWorkpackService(destPath);
            await loaderService.LoadAsync(workpackId, ExampleWorkpackName, destPath);

            // The marker is set only after the load succeeds. If an earlier step throws, this
            // returns false and the next launch tries again.
            await MarkExampleWorkpackAsPreloadedAsync();
            
            // Clean up temp file
            File.Delete(tempFilePath);
            
            return true;
        }
        catch (Exception)
        {
            // Failures are not reported; the caller only sees false.
            return false;
        }
    }

    /// <summary>
    /// Checks if the example workpack has already been preloaded
    /// </summary>
    /// <returns>True if already preloaded, false otherwise</returns>
    private async Task<bool> HasExampleWorkpackBeenPreloadedAsync()
    {
        try
        {
            var value = await GetStoredValueAsync(PreloadCompletionKey);
            return !string.IsNullOrEmpty(value);
        }
        catch
        {
            // An unreadable marker counts as not preloaded, so the import is attempted.
            return false; // If we can't check, assume it hasn't been loaded
        }
    }

    /// <summary>
    /// Marks the example workpack as preloaded to prevent future preloading
    /// </summary>
    private async Task MarkExampleWorkpackAsPreloadedAsync()
    {
        try
        {
            // Any non-empty value works, because HasExampleWorkpackBeenPreloadedAsync only checks
            // that one is present.
            await SetStoredValueAsync(PreloadCompletionKey, "true");
        }
        catch
        {
            // Ignore marker failures to avoid infinite preload retries.
        }
    }

    /// <summary>
    /// Extracts the embedded .iwp file to a temporary location
    /// </summary>
    /// <returns>Path to the temporary .iwp file</returns>
    private async Task<string> ExtractEmbeddedWorkpackAsync()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var resourceStream = assembly.GetManifestResourceStream(ExampleWorkpackResourceName);
        
        if (resourceStream == null)
        {
            throw new InvalidOperationException($"Embedded resource '{ExampleWorkpackResourceName}' not found");
        }

        // A fixed name: File.Create truncates it, so each attempt overwrites the previous copy.
        var tempFilePath = Path.Combine(FileSystem.CacheDirectory, "example_workpack_temp.iwp");
        
        // Ensure directory exists
        Directory.CreateDirectory(Path.GetDirectoryName(tempFilePath)!);
        
        // Write the embedded file to temp location
        await using var fileStream = File.Create(tempFilePath);
        await resourceStream.CopyToAsync(fileStream);
        
        return tempFilePath;
    }

    /// <summary>
    /// Resets the preload flag - useful for testing or development
    /// </summary>
    public async Task ResetPreloadFlagAsync()
    {
        try
        {
            RemoveStoredValue(PreloadCompletionKey);
            
            await using var context = _contextFactory.CreateDbContext();
            var existingWorkpack = await context.Catalogs
                .FirstOrDefaultAsync(c => c.Name == ExampleWorkpackName);
            
            if (existingWorkpack != null)
            {
                // The folder path is rebuilt from the catalog id, matching the layout used by
                // PreloadExampleWorkpackAsync.
                context.Catalogs.Remove(existingWorkpack);
                context.Documents.RemoveRange(context.Documents.Where(doc => doc.WorkpackId == existingWorkpack.Id));
                context.AssociatedDevices.RemoveRange(context.AssociatedDevices.Where(device => device.CatalogId == existingWorkpack.Id));
                await context.SaveChangesAsync();
                
                var workpackDir = Path.Combine(FileSystem.AppDataDirectory, "Workpacks", existingWorkpack.Id.ToString());
                if (Directory.Exists(workpackDir))
                {
                    Directory.Delete(workpackDir, true);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
