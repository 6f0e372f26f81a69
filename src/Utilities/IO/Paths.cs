namespace LorraTix.Utilities.IO;

/// <summary>
/// Folders and files of the app's storage. A workpack lives in Workpacks/&lt;id&gt; under
/// AppDataDirectory, as PathService and the import place it.
/// </summary>
public static class Paths
{
    public static string TransferFolder => Path.Combine(FileSystem.CacheDirectory, "Transfer");

    public static string Workpack(Guid workpackId)
        => Path.Combine(FileSystem.AppDataDirectory, "Workpacks", workpackId.ToString());

    public static string Photos(Guid workpackId) => Path.Combine(Workpack(workpackId), "photos");

    public static string Documents(Guid workpackId) => Path.Combine(Workpack(workpackId), "other_doc");

    public static string Iqs(Guid catalogId) => Path.Combine(Workpack(catalogId), "iqs.json");

    public static string Adhd(Guid catalogId) => Path.Combine(Workpack(catalogId), "adhd.json");

    public static string BuMapEq(Guid catalogId) => Path.Combine(Workpack(catalogId), "bu-map-eq.json");

    /// <summary>
    /// A local path the app can read: the picked file itself when it is readable there, else a
    /// copy of its stream in the cache folder.
    /// </summary>
    public static async Task<string> CopyFileToAppSandboxIfNeededAsync(FileResult file)
    {
        if (!string.IsNullOrEmpty(file.FullPath) && File.Exists(file.FullPath))
        {
            try
            {
                using (File.OpenRead(file.FullPath)) { }
                return file.FullPath;
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        Directory.CreateDirectory(FileSystem.CacheDirectory);
        var destination = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(file.FileName));
        await using var source = await file.OpenReadAsync();
        await using var target = File.Create(destination);
        await source.CopyToAsync(target);
        return destination;
    }
}
